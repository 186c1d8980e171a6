// Stand-in for the outside library libPUF, written from its callers in src/.

namespace libPUF
{
    /// <summary>
    /// Which isotopic mass a value is; the numbers match TopDown's MassType, which callers cast to.
    /// </summary>
    public enum MassType
    {
        Monoisotopic = 0,
        Average = 1
    }

    /// <summary>
    /// Unit of a mass tolerance; the callers use several names for each of the two units.
    /// </summary>
    public enum MassUnit
    {
        Da = 0,
        Daltons = Da,
        Amu = Da,
        ppm = 1,
        PartsPerMillion = ppm
    }

    /// <summary>
    /// How the fragments were made; CID is the default.
    /// </summary>
    public enum FragmentationMethod
    {
        CID,
        ECD,
        IRMPD,
        HCD,
        ETD,
        EThcD,
        UVPD,
        CZ,
        ETD2,
        CID2
    }
}
