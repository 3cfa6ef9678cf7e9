/*
 * Checks the start-up guard and the log that Program relies on. The install check must refuse this
 * test build, and the single-instance lock must be refused while another handle to its mutex is
 * open but granted once that handle is gone. Each log call must add one dated line. Ui supplies a
 * timer that closes stray windows and a helper that returns only the log lines an action adds.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// WinForms and the named mutex are process-wide: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxvoNix.Tests
{
    internal static class Ui
    {
        /// <summary>Closes every open box from a timer, so that a MessageBox does not block the test.</summary>
        public static System.Windows.Forms.Timer CloseBoxes()
        {
            var timer = new System.Windows.Forms.Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                // ToArray copies OpenForms first, since closing a form removes it from the
                // collection being walked; the tick only fires while a message loop runs, such as
                // a modal box's.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    f.Close();
            };
            timer.Start();
            return timer;
        }

        public static string[] LogLinesAfter(Action action)
        {
            // Counting the lines already there lets the file keep earlier entries, and a missing
            // file counts as zero.
            int before = File.Exists(AppLog.LogPath) ? File.ReadAllLines(AppLog.LogPath).Length : 0;
            action();
            return File.ReadAllLines(AppLog.LogPath).Skip(before).ToArray();
        }
    }

    public class GuardTests
    {
        [Fact]
        public void InstallCheckRefusesCopyOutsideProgramFiles()
        {
            using (Ui.CloseBoxes())
            {
                Assert.False(AppGuard.EnsureInstalledNotPortable());
            }
        }

        [Fact]
        public void OnlyOneCopyHoldsTheMutex()
        {
            using (var secondCopy = new Mutex(false, @"Global\IxvoNix_SingleInstance"))
            using (Ui.CloseBoxes())
            {
                Assert.False(AppGuard.TryAcquire());
                // Release follows a refused acquire, as in Program's finally block.
                AppGuard.Release();
            }
            Assert.True(AppGuard.TryAcquire());
            AppGuard.Release();
        }

        [Fact]
        public void LogAppendsDatedLevelLines()
        {
            string[] lines = Ui.LogLinesAfter(() =>
            {
                AppLog.Info("un");
                AppLog.Warn("deux");
                AppLog.Error(null);
            });
            Assert.Equal(3, lines.Length);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \[INFO\] un$", lines[0]);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \[WARN\] deux$", lines[1]);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \[ERROR\] $", lines[2]);
        }
    }
}
