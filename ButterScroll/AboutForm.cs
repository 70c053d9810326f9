/*
 * Builds a small fixed-size dialog entirely in code: one bold product label, one version label and
 * a Close button at absolute pixel positions, then colours them with the theme from the general
 * config as it stands when the form is constructed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ButterScroll
{
    /// <summary>
    /// Product name and version, themed like the main window; hidden again by its close button so
    /// the main window can show it again.
    /// </summary>
    public class AboutForm : Form
    {
        private Label labelProduct;
        private Label labelVersion;
        private Button buttonCloseAbout;

        public AboutForm()
        {
            labelProduct = new Label { Text = "ButterScroll", Font = new Font("Segoe UI", 14F, FontStyle.Bold), Location = new Point(20, 18), Size = new Size(300, 30) };
            labelVersion = new Label { Text = "Version " + typeof(AboutForm).Assembly.GetName().Version.ToString(3), Location = new Point(22, 54), Size = new Size(300, 20) };
            // A button with a DialogResult ends a modal ShowDialog call when clicked, so no Click
            // handler is needed.
            buttonCloseAbout = new Button { Text = "Close", Location = new Point(230, 90), Size = new Size(90, 28), DialogResult = DialogResult.OK };

            // With no automatic scaling, the hard-coded Locations and Sizes stay exactly as
            // written.
            AutoScaleMode = AutoScaleMode.None;
            Font = new Font("Segoe UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(340, 132);
            Text = "About ButterScroll";
            // Pointing both AcceptButton and CancelButton at Close makes Enter and Esc both
            // dismiss the dialog.
            AcceptButton = buttonCloseAbout;
            CancelButton = buttonCloseAbout;
            Controls.Add(labelProduct);
            Controls.Add(labelVersion);
            Controls.Add(buttonCloseAbout);

            ButterScrollThemeManager.ApplyTheme(this, GeneralConfigStore.LoadOrCreate().Theme);
        }
    }
}
