/*
 * Builds a borderless, centred window exactly the size of the splash bitmap, which fills it
 * through a picture box at the origin.
 */
using LauncherLoaderWinForms.Properties;
using System.Drawing;
using System.Windows.Forms;

namespace LauncherLoaderWinForms.Window
{
    /**
     * The window that displays splash screen.
     */
    public sealed class SplashScreenWindow : Form
    {
        public SplashScreenWindow()
        {
            SuspendLayout();
            Bitmap splashBitmap = Resources.splash_opaque;
            PictureBox splash = new PictureBox();
            ((System.ComponentModel.ISupportInitialize)(splash)).BeginInit();
            splash.Location = new Point(0, 0);
            splash.Size = new Size(splashBitmap.Width, splashBitmap.Height);
            splash.TabIndex = 0;
            splash.TabStop = false;
            splash.Image = splashBitmap;
            ((System.ComponentModel.ISupportInitialize)(splash)).EndInit();
            Controls.Add(splash);
            // The client area matches the bitmap, so the image fills the window with no margin.
            ClientSize = new Size(splashBitmap.Width, splashBitmap.Height);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            Icon = Resources.icon;
            Text = "MelroliaLauncher";
            // Magenta pixels show as see-through, which lets the splash image have a
            // non-rectangular outline.
            TransparencyKey = Color.Magenta;
            ResumeLayout(false);
        }
    }
}
