/*
 * Tests the progress window's share arithmetic and close callback, and the single-instance check
 * seen from a second thread.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LauncherLoaderWinForms.Util;
using LauncherLoaderWinForms.Window;
using Xunit;

namespace LauncherLoaderWinForms.Tests
{
    public class WindowAndInstanceTest
    {
        [Fact]
        public void ProgressBarShowsTheDownloadedShareOfTheTotalAndItsClosingQuits()
        {
            bool closed = false;
            using (var window = new ProgressBarWindow(() => closed = true))
            {
                ProgressBar bar = window.Controls.OfType<ProgressBar>().Single();

                // The bar shows downloaded over total scaled to 10000. 100 of a total of 0 shows
                // 0, 100 of 400 shows 2500, and 80 of 800 shows 1000.
                window.AddDownloaded(100);
                Assert.Equal(0, bar.Value);
                window.AddTotal(400);
                Assert.Equal(2500, bar.Value);
                window.AddTotal(400);
                window.SubtractDownloaded(20);
                Assert.Equal(1000, bar.Value);
                // A negative amount is refused; decreases go only through SubtractDownloaded.
                Assert.Throws<ArgumentOutOfRangeException>(() => window.AddDownloaded(-1));

                window.Show();
                window.Close();
                // Closing the window runs the callback passed at construction.
                Assert.True(closed);
            }
        }

        [Fact]
        public void InstanceCheckSeesTheMutexHeldByAnotherThread()
        {
            bool? first = null;
            var release = new ManualResetEvent(false);
            var owner = new Thread(() =>
            {
                // The first call on this thread takes the instance lock and reports no other
                // instance. The thread then stays alive holding it until released.
                first = InstanceCheck.IsAnotherInstanceRunning();
                release.WaitOne();
            });
            owner.Start();
            // Waits until the owner thread has made its check.
            while (first == null)
                Thread.Sleep(10);

            Assert.False(first);
            // The test thread sees the lock held by the owner thread and reports another instance.
            Assert.True(InstanceCheck.IsAnotherInstanceRunning());
            release.Set();
            owner.Join();
        }
    }
}
