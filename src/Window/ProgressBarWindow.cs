/*
 * Borderless window showing the splash bitmap with a 16 px progress bar beneath it. It keeps
 * running byte totals from every download source and maps downloaded/total onto 0..10000 bar
 * steps. Closing it for any reason calls the onClose delegate given by the creator.
 */
using System;
using LauncherLoaderWinForms.Properties;
using System.Drawing;
using System.Windows.Forms;

namespace LauncherLoaderWinForms.Window
{
    /**
     * The window that displays download progress.
     */
    public sealed class ProgressBarWindow : Form
    {
        /**
         * Delegate type for the onClose callback.
         */
        public delegate void OnClose();
        /**
         * Maximum value in progress steps.
         */
        private const int Maximum = 10000;
        /// <summary>
        /// Fields and bar are not synchronized, so every call must run on the window's UI thread.
        /// </summary>
        private readonly ProgressBar _progressBar;
        /// <summary>
        /// Byte sums over all AddTotal and AddDownloaded calls; downloaded must stay within
        /// 0..total to keep the bar value in range.
        /// </summary>
        private long _total;
        private long _downloaded;

        public ProgressBarWindow(OnClose onClose)
        {
            SuspendLayout();
            Bitmap splashBitmap = Resources.splash_opaque;
            PictureBox splash = new PictureBox();
            ((System.ComponentModel.ISupportInitialize) (splash)).BeginInit();
            splash.Location = new Point(0, 0);
            splash.Size = new Size(splashBitmap.Width, splashBitmap.Height);
            splash.TabIndex = 0;
            splash.TabStop = false;
            splash.Image = splashBitmap;
            ((System.ComponentModel.ISupportInitialize) (splash)).EndInit();
            Controls.Add(splash);
            _progressBar = new ProgressBar
            {
                ForeColor = Color.FromArgb(255, 255, 0),
                Style = ProgressBarStyle.Continuous,
                Location = new Point(0, splashBitmap.Height),
                Size = new Size(splashBitmap.Width, 16),
                TabIndex = 2,
                Maximum = Maximum,
                Value = 0,
                BackColor = Color.FromArgb(76, 76, 76)
            };
            Controls.Add(_progressBar);
            // Window height is the bitmap height plus the 16 px bar.
            ClientSize = new Size(splashBitmap.Width, splashBitmap.Height + 16);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            Icon = Resources.icon;
            Text = "MelroliaLauncher (загрузка файлов)";
            // Magenta pixels in the window are drawn transparent.
            TransparencyKey = Color.Magenta;
            Closing += (sender, args) =>
            {
                onClose();
            };
            ResumeLayout(false);
        }

        /**
         * Adds a specified amount of bytes to the "Total" value of the progress bar.
         */
        public void AddTotal(long value)
        {
            AssertNonNegative(value);
            ChangeValues(value, 0);
        }

        /**
         * Adds a specified amount of bytes to the "Downloaded" value of the progress bar.
         */
        public void AddDownloaded(long value)
        {
            AssertNonNegative(value);
            ChangeValues(0, value);
        }

        /**
         * Subtracts a specified amount of bytes from the "Downloaded" value of the progress bar.
         */
        public void SubtractDownloaded(long value)
        {
            AssertNonNegative(value);
            ChangeValues(0, -value);
        }

        private void ChangeValues(long total, long downloaded)
        {
            _total += total;
            _downloaded += downloaded;
            // Example: total 2,000,000 and downloaded 500,000 give 0.25 × 10000 = 2500; a total of
            // 0 gives 0. ProgressBar.Value throws ArgumentOutOfRangeException outside 0..Maximum.
            int value = (int) ((_total == 0 ? 0 : (double) _downloaded / _total) * Maximum);
            _progressBar.Value = value;
        }

        /// <summary>
        /// The direction of a change comes from the method called, so every argument must be zero
        /// or positive.
        /// </summary>
        private static void AssertNonNegative(long value)
        {
            if (value < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }
        }
    }
}
