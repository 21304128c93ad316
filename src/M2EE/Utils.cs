/*
 * Helpers the service uses: decrypting settings values written as encrypted: plus Base64, mapping
 * the settings' start modes onto the Windows ones, and setting the registry value that marks
 * delayed automatic start. Encryption uses the machine scope, so a value decrypts under any
 * account on the machine that protected it. ServiceUpdater keeps its registry key open from
 * construction until Dispose.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using WindowsStartMode = System.ServiceProcess.ServiceStartMode;

namespace Zenranix.M2EE.Utils
{
    // An encrypted value is "encrypted:" and the Base64 of its DPAPI (LocalMachine) protected UTF-8 bytes.
    public static class Encryption
    {
        private const string PREFIX = "encrypted:";

        public static bool IsEncrypted(string value)
        {
            return value != null && value.StartsWith(PREFIX);
        }

        public static string Decrypt(string value)
        {
            // Cuts the prefix's ten characters without looking at them, so callers check
            // IsEncrypted first; bad Base64 throws FormatException, and data not protected on this
            // machine throws CryptographicException.
            byte[] data = Convert.FromBase64String(value.Substring(PREFIX.Length));
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine));
        }

        public static string Decrypt(string value, string name)
        {
            try
            {
                return Decrypt(value);
            }
            catch (Exception e)
            {
                // Any failure is wrapped in a message that names the value, and the original
                // exception is kept as InnerException.
                throw new Exception("Could not decrypt the " + name, e);
            }
        }
    }

    public static class ServiceStartModeExtensions
    {
        /// <summary>
        /// automatic_delayed falls through to Automatic like automatic; the delay itself comes from
        /// UpdateDelayedAutostart.
        /// </summary>
        public static WindowsStartMode ToWindowsStartMode(this Settings.ServiceStartMode startMode)
        {
            if (startMode == Settings.ServiceStartMode.manual)
                return WindowsStartMode.Manual;
            if (startMode == Settings.ServiceStartMode.disabled)
                return WindowsStartMode.Disabled;
            return WindowsStartMode.Automatic;
        }
    }

    // Sets what the installer can't in the service's registry key.
    public class ServiceUpdater : IDisposable
    {
        private readonly RegistryKey serviceKey;

        public ServiceUpdater(Settings settings)
        {
            // CreateSubKey opens the key writable and creates it when it is absent.
            serviceKey = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\" + settings.Service.ServiceName);
        }

        public void UpdateDelayedAutostart()
        {
            serviceKey.SetValue("DelayedAutostart", 1, RegistryValueKind.DWord);
        }

        public void Dispose()
        {
            serviceKey.Close();
        }
    }
}
