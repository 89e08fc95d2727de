using System;
using Microsoft.Win32;

namespace Simple.FileFunctions
{
    /// <summary>
    /// The products' settings in the registry: per-user settings, kept where Visual Basic's
    /// SaveSetting keeps them, and the machine-wide settings an installer records.
    /// </summary>
    public static class Reg32
    {
        /// <summary>The application name the per-user settings are filed under.</summary>
        private const string VBApplication = @"Software\VB and VBA Program Settings\Simple Software";

        /// <summary>The key the installers record their machine-wide settings under.</summary>
        private const string MachineRoot = @"Software\Simple Software";

        /// <summary>
        /// A per-user setting, or <paramref name="defaultValue"/> when it has not been saved.
        /// </summary>
        public static string GetVBSetting(string name, string section, string defaultValue)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(VBApplication + "\\" + section, false))
            {
                return key?.GetValue(name) is object value ? Convert.ToString(value) : defaultValue;
            }
        }

        /// <summary>Saves a per-user setting. Returns false when it could not be written.</summary>
        public static bool SetVBSetting(string name, string section, string value)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(VBApplication + "\\" + section))
                {
                    if (key == null) return false;
                    key.SetValue(name, value ?? string.Empty);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A machine-wide setting of <paramref name="product"/>, or <paramref name="defaultValue"/>
        /// when the installer recorded none.
        /// </summary>
        public static string GetLMSetting(string product, string section, string name, string defaultValue)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(MachineRoot + "\\" + product + "\\" + section, false))
            {
                return key?.GetValue(name) is object value ? Convert.ToString(value) : defaultValue;
            }
        }

        /// <summary>
        /// The name a product is sold under on this machine: the one an OEM installer recorded,
        /// or the product key itself.
        /// </summary>
        public static string GetOEMName(string productKey)
        {
            try { return GetLMSetting(productKey, "OEM", "Name", productKey); }
            catch (Exception) { return productKey; }
        }
    }
}
