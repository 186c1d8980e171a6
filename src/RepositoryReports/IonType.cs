namespace RepositoryReports {
    /// <summary>
    /// Values are numbered from zero in declaration order.
    /// </summary>
    public enum IonType { AIon = 0, XIon, BIon, YIon, CIon, ZIon }
}
