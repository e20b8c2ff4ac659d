using System;
using Microsoft.Win32;

namespace Agilent.Physics
{
    /// <summary>
    /// Reads the SA Physics settings: from HKEY_LOCAL_MACHINE\SOFTWARE\Agilent\SAPhysics on Windows,
    /// elsewhere from the environment variable SAPhysics_name
    /// </summary>
    public class RegistryAccess
    {
        #region Member variables
        private const string sm_SAPhysicsKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Agilent\SAPhysics";
        private static readonly RegistryAccess sm_Instance = new RegistryAccess();
        #endregion // Member variables

        #region Public methods
        /// <summary>
        /// The one RegistryAccess
        /// </summary>
        public static RegistryAccess Instance
        {
            get { return sm_Instance; }
        }

        /// <summary>
        /// Reads an SA Physics setting as a bool
        /// </summary>
        /// <param name="name">setting name</param>
        /// <returns>the setting, false when it is not set</returns>
        public bool GetBoolSAPhysicsRegistryValue(string name)
        {
            string value;
            if (OperatingSystem.IsWindows())
            {
                value = Convert.ToString(Registry.GetValue(sm_SAPhysicsKey, name, null));
            }
            else
            {
                value = Environment.GetEnvironmentVariable("SAPhysics_" + name);
            }

            bool result;
            return bool.TryParse(value, out result) ? result : value == "1";
        }
        #endregion // Public methods
    }
}
