/*
 * Shows a title and text in white Segoe UI on a near-black background. The label sizes itself to
 * the text, and the AutoSize form grows from its small 120x37 client size to fit it, with 16 px
 * padding that matches the label's 16,16 position.
 */
using LauncherLoaderWinForms.Properties;
using System.Drawing;
using System.Windows.Forms;

namespace LauncherLoaderWinForms.Window
{
    /**
     * The window that displays necessary shit to the user.
     */
    public sealed class MessageWindow : Form
    {
        public MessageWindow(string title, string message)
        {
            SuspendLayout();
            Controls.Add(new Label()
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Regular, GraphicsUnit.Point, 204),
                ForeColor = Color.White,
                Location = new Point(16, 16),
                Size = new Size(1, 1),
                TabIndex = 0,
                Text = message
            });
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            AutoSize = true;
            BackColor = Color.FromArgb(20, 20, 20);
            ClientSize = new Size(120, 37);
            FormBorderStyle = FormBorderStyle.Fixed3D;
            Icon = Resources.icon;
            MaximizeBox = false;
            Padding = new Padding(16, 16, 16, 16);
            StartPosition = FormStartPosition.CenterScreen;
            Text = title;
            // Layout runs once, after every property is set, so the autosizing sees the final text
            // and padding.
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
