using TopDown.Database.MySql;

namespace ProSightPC.Shared
{
  /// <summary>
  /// Gets PTM groups by residue identifier.
  /// </summary>
  public interface IPtmGroupProvider
  {
    /// <summary>
    /// Gets the PTM group for the specified residue identifier.
    /// </summary>
    /// <param name="residId">The residue identifier.</param>
    /// <returns>PTM group or null.</returns>
    PtmGroup GetPtmGroupForResid(int residId);
  }
}
