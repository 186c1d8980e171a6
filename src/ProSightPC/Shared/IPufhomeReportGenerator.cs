using System;
using System.Data;

namespace ProSightPC.Shared
{
  /// <summary>
  /// Provides an interface for classes that generate reports from a pufhome.
  /// </summary>
  public interface IPufhomeReportGenerator
  {
    /// <summary>
    /// Generates the report and returns a dataset containing the results.
    /// </summary>
    /// <param name="ds">The Dataset values that need to be filled.</param>
    void GenerateReport(ref DataSet ds);

    /// <summary>
    /// Occurs when there is a message regarding the progress or any exception thrown while building a report.
    /// </summary>
    event EventHandler<MessageEventArgs> StdOut;
  }
}
