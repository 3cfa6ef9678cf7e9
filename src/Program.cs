using System;
using System.Windows.Forms;

namespace IxvoNix
{
    internal static class Program
    {
        /// <summary>
        /// Start: one running copy, installed copy only, then the main window with the image path
        /// given as the first argument, if any.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                if (!AppGuard.TryAcquire())
                {
                    AppLog.Warn("Demarrage refuse : une autre instance est en cours d'execution.");
                    return;
                }
                if (!AppGuard.EnsureInstalledNotPortable())
                {
                    AppLog.Warn("Demarrage refuse : IxvoNix n'est pas installe dans " + AppGuard.RequiredInstallDir);
                    return;
                }
                AppLog.Info("Demarrage de IxvoNix");
                Application.Run(new MainForm(args.Length > 0 ? args[0] : null));
            }
            finally
            {
                AppGuard.Release();
            }
        }
    }
}
