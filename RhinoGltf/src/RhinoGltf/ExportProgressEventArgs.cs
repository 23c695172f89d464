using System;

namespace RhinoGltf
{
    /// <summary>
    /// Event args used to report export progress periodically.
    /// </summary>
    public class ExportProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Progress number, usually increasing, but not guaranteed to be so.
        /// </summary>
        public double Progress { get; private set; }

        /// <summary>
        /// Total work to be done, for calculating percentages if desired.
        /// </summary>
        public double Total { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="progress">Current progress.</param>
        /// <param name="total">Total progress expected.</param>
        public ExportProgressEventArgs(double progress, double total)
        {
            // Neither value is checked, so Progress may exceed Total and Total may be zero; guard
            // the division when computing percentages.
            this.Progress = progress;
            this.Total = total;
        }
    }
}
