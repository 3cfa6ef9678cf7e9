/*
 * Makes the program run as a single instance, and only from its folder under Program Files,
 * showing a message box and returning false whenever a check fails. TryAcquire creates a named
 * machine-wide mutex and keeps it in a static field until Release disposes it.
 * EnsureInstalledNotPortable first compares the running directory with RequiredInstallDir, then
 * checks that the executable is in that folder, then cross-checks any install path recorded under
 * HKLM. A registry read that fails or finds nothing yields null, and the check then passes.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace IxvoNix
{
    internal static class AppGuard
    {
        /// <summary>
        /// The Global\ prefix puts the mutex in the machine-wide namespace, so a launch from
        /// another user session also sees it.
        /// </summary>
        private const string MutexName = @"Global\IxvoNix_SingleInstance";
        private const string RegKey = @"Software\IxvoNix";
        private const string RegValue = "InstallPath";
        private const string AppName = "IxvoNix";
        /// <summary>
        /// Set by TryAcquire and kept for the life of the process; Release disposes it and resets
        /// it to null.
        /// </summary>
        private static System.Threading.Mutex _mutex;

        public static string RequiredInstallDir
        {
            get
            {
                string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                // Both sides of the path comparison are normalised with GetFullPath and a trimmed
                // trailing backslash, so "C:\...\IxvoNix\" and "C:\...\IxvoNix" compare equal.
                return Path.GetFullPath(Path.Combine(pf, AppName)).TrimEnd('\\');
            }
        }

        public static bool TryAcquire()
        {
            bool createdNew;
            // Passing true requests initial ownership; createdNew comes back false when a mutex
            // with this name already exists, which is how a running instance is detected.
            _mutex = new System.Threading.Mutex(true, MutexName, out createdNew);
            if (!createdNew)
            {
                MessageBox.Show(
                    "IxvoNix est deja en cours d'execution.\nUne seule instance est autorisee.",
                    AppName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        /// <summary>Refuse toute execution depuis l'exe compile en dev. Exige Setup.exe.</summary>
        public static bool EnsureInstalledNotPortable()
        {
            string here = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\');
            string expected = RequiredInstallDir;

            // Case is ignored because Windows paths are case-insensitive; a copy anywhere else,
            // even in a sibling folder, fails here.
            if (!string.Equals(here, expected, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    "IxvoNix n'est PAS portable.\n\n" +
                    "Chemin actuel refuse :\n" + here + "\n\n" +
                    "Installez avec Setup.exe puis lancez uniquement depuis Program Files\\IxvoNix.",
                    AppName + " - installation requise",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return false;
            }

            // A matching folder is not enough: the executable must also exist there under this
            // exact name.
            string exe = Path.Combine(here, "IxvoNix.exe");
            if (!File.Exists(exe))
            {
                MessageBox.Show(
                    "Installation introuvable dans Program Files\\IxvoNix.\nLancez Setup.exe.",
                    AppName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return false;
            }

            try
            {
                string reg = ReadInstallPathFromRegistry();
                // A missing key, missing value or blank value all come back null, so a machine
                // without the registry entry still passes.
                if (string.IsNullOrEmpty(reg))
                {
                    return true;
                }
                // GetFullPath can throw on a malformed stored path; the catch below turns that
                // into a failed check that shows the exception message.
                reg = Path.GetFullPath(reg).TrimEnd('\\');
                if (!string.Equals(reg, expected, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(
                        "Installation invalide.\nRelancez Setup.exe pour reparer dans Program Files\\IxvoNix.",
                        AppName,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Verification installation impossible :\n" + ex.Message,
                    AppName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        private static string ReadInstallPathFromRegistry()
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(RegKey))
                {
                    if (k == null || k.GetValue(RegValue) == null) return null;
                    string s = k.GetValue(RegValue).ToString();
                    return string.IsNullOrWhiteSpace(s) ? null : s;
                }
            }
            catch
            {
                return null;
            }
        }

        public static void Release()
        {
            if (_mutex != null)
            {
                // ReleaseMutex throws when the calling thread does not own the mutex; the empty
                // catch lets disposal continue anyway.
                try { _mutex.ReleaseMutex(); } catch { }
                _mutex.Dispose();
                _mutex = null;
            }
        }
    }
}
