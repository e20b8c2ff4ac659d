namespace Agilent.Physics
{
    /// <summary>
    /// Location of the SA Physics files
    /// </summary>
    public class PhysicsPath
    {
        #region Member variables
        private static readonly PhysicsPath sm_Instance = new PhysicsPath();
        private readonly string m_Path = System.IO.Path.GetDirectoryName(typeof(PhysicsPath).Assembly.Location) + System.IO.Path.DirectorySeparatorChar;
        #endregion // Member variables

        #region Public properties
        /// <summary>
        /// The one PhysicsPath
        /// </summary>
        public static PhysicsPath Instance
        {
            get { return sm_Instance; }
        }

        /// <summary>
        /// Folder of the library's assembly, ending in a separator
        /// </summary>
        public string Path
        {
            get { return m_Path; }
        }
        #endregion // Public properties
    }
}
