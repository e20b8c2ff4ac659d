using System.Diagnostics;

namespace Agilent.Physics.Timing
{
    /// <summary>
    /// Measures the time since Start
    /// </summary>
    public class CodeTimer
    {
        #region Member variables
        private readonly Stopwatch m_Stopwatch = new Stopwatch();
        #endregion // Member variables

        #region Public methods
        /// <summary>
        /// Starts timing
        /// </summary>
        public void Start()
        {
            m_Stopwatch.Restart();
        }

        /// <summary>
        /// Reads the time, and may be called again and again
        /// </summary>
        /// <returns>seconds since Start</returns>
        public double Stop()
        {
            return m_Stopwatch.Elapsed.TotalSeconds;
        }
        #endregion // Public methods
    }
}
