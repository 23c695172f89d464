using System;

namespace RhinoGltf
{
  /// <summary>
  /// Report the export progress using this class
  /// </summary>
  public class ExportProgressEventArgs : EventArgs
  {
    /// <summary>
    /// Document progress from 0 to total
    /// </summary>
    public double Progress
    {
      get; 
      // Set only in the constructor, so handlers cannot change values other listeners see.
      private set;
    }

    /// <summary>
    /// Total values of progress. (0-Progress-Total)
    /// </summary>
    public double Total
    {
      get;
      private set;
    }

    /// <summary>
    /// Returns new ExportProgressEventArgs
    /// </summary>
    public ExportProgressEventArgs(double progress, double total)
    {
      // Stored as given without range checks, so listeners computing Progress/Total must handle a
      // zero total.
      Progress = progress;
      Total = total;
    }
  }
}
