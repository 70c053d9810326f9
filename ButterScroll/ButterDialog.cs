/*
 * Shows a small modal message box whose colors follow the app's light or dark theme. A static
 * ShowDialog builds the form, runs it modally and disposes it; ShowInfo, ShowWarning, ShowError
 * and ShowQuestion fix the icon and pass a default button set to it. The constructor builds
 * fixed-position controls, then fills in buttons, icon, button positions and colors in that order.
 * The title bar is themed through the Windows DWM API, which needs a window handle, so that step
 * is repeated after the handle is created.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ButterScroll
{
    /// <summary>
    /// Form with a private constructor, so instances come only from the static Show methods; theme,
    /// icon and button set are read once there and kept in readonly fields.
    /// </summary>
    public class ButterDialog : Form
    {
        /// <summary>
        /// OK gives a single button; the other two give a primary and secondary pair whose results
        /// are Yes/No or OK/Cancel.
        /// </summary>
        public enum ButterDialogButtons
        {
            OK,
            YesNo,
            OKCancel
        }

        public enum ButterDialogIcon
        {
            Information,
            Warning,
            Error,
            Question
        }

        /// <summary>
        /// Holds the value returned by NormalizeTheme, so every later dark or light check works
        /// from the normalized form.
        /// </summary>
        private readonly string _theme;
        private readonly ButterDialogIcon _dialogIcon;
        private readonly ButterDialogButtons _dialogButtons;

        /// <summary>
        /// Attribute ids for DwmSetWindowAttribute: 20 toggles the dark title bar, while 35 and 36
        /// set the caption background and caption text colors.
        /// </summary>
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_CAPTION_COLOR = 35;
        private const int DWMWA_TEXT_COLOR = 36;

        /// <summary>
        /// Every value this code sends is a 4-byte int passed by reference, so cbAttribute is
        /// always Marshal.SizeOf&lt;int&gt;().
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(
            IntPtr hwnd,
            int dwAttribute,
            ref int pvAttribute,
            int cbAttribute);

        private Panel panelTop;
        private PictureBox pictureIcon;
        private Label labelMessage;
        private Panel panelBottom;
        private Button buttonPrimary;
        private Button buttonSecondary;

        /// <summary>
        /// The default 430x165 client size matches the static helpers' defaults, and width and
        /// height also size the message label.
        /// </summary>
        private ButterDialog(
            string title,
            string message,
            ButterDialogIcon dialogIcon,
            ButterDialogButtons dialogButtons,
            string theme = null,
            int dialogWidth = 430,
            int dialogHeight = 165)
        {
            _theme = ButterScrollThemeManager.NormalizeTheme(theme);
            _dialogIcon = dialogIcon;
            _dialogButtons = dialogButtons;

            InitializeComponent(dialogWidth, dialogHeight);

            // Double buffering with all painting done in WM_PAINT cuts flicker, and UpdateStyles
            // pushes the new styles to the window.
            SetStyle(
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.UserPaint,
                true);
            UpdateStyles();

            Text = title;
            labelMessage.Text = message;

            // SetupButtons decides whether buttonSecondary is visible, and LayoutButtons places the
            // buttons for that same button set.
            SetupButtons();
            SetupIcon();
            LayoutButtons();
            ApplyDialogTheme();
            // If no window handle exists yet this does nothing, and OnHandleCreated repeats it
            // once the handle exists.
            TryApplyTitleBarTheme();

            // Keeps the buttons right-aligned if the bottom panel's width changes after
            // construction.
            panelBottom.Resize += (_, __) => LayoutButtons();
        }

        private void TryApplyTitleBarTheme()
        {
            // Any exception, such as dwmapi.dll failing to load, is swallowed so the dialog still
            // opens with the system title bar.
            try
            {
                // Reading Handle would create the window, so this check keeps the call from
                // forcing handle creation inside the constructor.
                if (!IsHandleCreated)
                    return;

                bool isDark = ButterScrollThemeManager.IsDarkThemeActive(_theme);
                // DWM takes this flag as an int: 1 turns the dark title bar on and 0 turns it off.
                int useImmersiveDarkMode = isDark ? 1 : 0;

                DwmSetWindowAttribute(
                    Handle,
                    DWMWA_USE_IMMERSIVE_DARK_MODE,
                    ref useImmersiveDarkMode,
                    Marshal.SizeOf<int>());

                if (isDark)
                {
                    // ToWin32 packs the color as a COLORREF int; in dark mode the caption shares
                    // the surface color used behind the message text.
                    int captionColor = ColorTranslator.ToWin32(ButterScrollThemeManager.ThemeDarkSurfaceBack);
                    int textColor = ColorTranslator.ToWin32(Color.White);

                    DwmSetWindowAttribute(
                        Handle,
                        DWMWA_CAPTION_COLOR,
                        ref captionColor,
                        Marshal.SizeOf<int>());

                    DwmSetWindowAttribute(
                        Handle,
                        DWMWA_TEXT_COLOR,
                        ref textColor,
                        Marshal.SizeOf<int>());
                }
                else
                {
                    // 0xFFFFFFFF does not fit in int, so the unchecked cast yields -1 with the
                    // same bits, and that value is sent for both caption and text colors.
                    int defaultColor = unchecked((int)0xFFFFFFFF);

                    DwmSetWindowAttribute(
                        Handle,
                        DWMWA_CAPTION_COLOR,
                        ref defaultColor,
                        Marshal.SizeOf<int>());

                    DwmSetWindowAttribute(
                        Handle,
                        DWMWA_TEXT_COLOR,
                        ref defaultColor,
                        Marshal.SizeOf<int>());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs once the window handle exists, so the IsHandleCreated guard in
        /// TryApplyTitleBarTheme passes from here on.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            try
            {
                // BeginInvoke posts the call to the message queue, so it runs after handle
                // creation finishes rather than inside this callback; the catch covers BeginInvoke
                // throwing.
                BeginInvoke(new Action(() =>
                {
                    TryApplyTitleBarTheme();
                }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// The using block disposes the form and its controls, and through the Disposed handler its
        /// icon bitmap, once the modal loop returns the clicked button's DialogResult.
        /// </summary>
        public static DialogResult ShowDialog(
            IWin32Window owner,
            string message,
            string title,
            ButterDialogButtons buttons = ButterDialogButtons.OK,
            ButterDialogIcon icon = ButterDialogIcon.Information,
            string theme = null,
            int dialogWidth = 430,
            int dialogHeight = 165)
        {
            using (var dialog = new ButterDialog(title, message, icon, buttons, theme, dialogWidth, dialogHeight))
            {
                return owner == null
                    ? dialog.ShowDialog()
                    : dialog.ShowDialog(owner);
            }
        }

        /// <summary>
        /// ShowInfo, ShowWarning and ShowError differ only in the icon, and each shows a single OK
        /// button.
        /// </summary>
        public static DialogResult ShowInfo(
            IWin32Window owner,
            string message,
            string title = "ButterScroll",
            string theme = null,
            int dialogWidth = 430,
            int dialogHeight = 165)
        {
            return ShowDialog(
                owner,
                message,
                title,
                ButterDialogButtons.OK,
                ButterDialogIcon.Information,
                theme,
                dialogWidth,
                dialogHeight);
        }

        public static DialogResult ShowWarning(
            IWin32Window owner,
            string message,
            string title = "ButterScroll",
            string theme = null,
            int dialogWidth = 430,
            int dialogHeight = 165)
        {
            return ShowDialog(
                owner,
                message,
                title,
                ButterDialogButtons.OK,
                ButterDialogIcon.Warning,
                theme,
                dialogWidth,
                dialogHeight);
        }

        public static DialogResult ShowError(
            IWin32Window owner,
            string message,
            string title = "ButterScroll",
            string theme = null,
            int dialogWidth = 430,
            int dialogHeight = 165)
        {
            return ShowDialog(
                owner,
                message,
                title,
                ButterDialogButtons.OK,
                ButterDialogIcon.Error,
                theme,
                dialogWidth,
                dialogHeight);
        }

        /// <summary>
        /// Defaults to Yes/No but takes any button set; passing OK gives a question icon with a
        /// single button.
        /// </summary>
        public static DialogResult ShowQuestion(
            IWin32Window owner,
            string message,
            string title = "ButterScroll",
            ButterDialogButtons buttons = ButterDialogButtons.YesNo,
            string theme = null,
            int dialogWidth = 430,
            int dialogHeight = 165)
        {
            return ShowDialog(
                owner,
                message,
                title,
                buttons,
                ButterDialogIcon.Question,
                theme,
                dialogWidth,
                dialogHeight);
        }

        /// <summary>
        /// Builds fixed-pixel controls; AutoScaleMode.None keeps them from rescaling. The label
        /// runs from x 64 to 28 px short of the right edge, so at the default 430x165 it is 338
        /// wide and 60 high. panelTop is added before panelBottom because docking is laid out from
        /// the end of the Controls collection. That way the 56 px bottom strip is taken first and
        /// the Fill panel gets the rest. Button locations here are placeholders that LayoutButtons
        /// replaces.
        /// </summary>
        private void InitializeComponent(int dialogWidth, int dialogHeight)
        {
            panelTop = new Panel();
            pictureIcon = new PictureBox();
            labelMessage = new Label();
            panelBottom = new Panel();
            buttonPrimary = new Button();
            buttonSecondary = new Button();

            SuspendLayout();

            AutoScaleMode = AutoScaleMode.None;
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;

            ClientSize = new Size(dialogWidth, dialogHeight);

            panelTop.Dock = DockStyle.Fill;
            panelTop.Padding = new Padding(18, 18, 18, 10);

            pictureIcon.Location = new Point(18, 22);
            pictureIcon.Size = new Size(32, 32);
            pictureIcon.SizeMode = PictureBoxSizeMode.StretchImage;

            labelMessage.Location = new Point(64, 18);
            labelMessage.Size = new Size(dialogWidth - 92, dialogHeight - 105);
            labelMessage.TextAlign = ContentAlignment.TopLeft;
            labelMessage.AutoSize = false;

            panelBottom.Dock = DockStyle.Bottom;
            panelBottom.Height = 56;
            panelBottom.Padding = new Padding(12, 10, 12, 10);

            buttonPrimary.Size = new Size(90, 28);
            buttonPrimary.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            buttonPrimary.Location = new Point(0, 14);

            buttonSecondary.Size = new Size(90, 28);
            buttonSecondary.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            buttonSecondary.Location = new Point(0, 14);
            buttonSecondary.Visible = false;

            panelTop.Controls.Add(pictureIcon);
            panelTop.Controls.Add(labelMessage);

            panelBottom.Controls.Add(buttonSecondary);
            panelBottom.Controls.Add(buttonPrimary);

            Controls.Add(panelTop);
            Controls.Add(panelBottom);

            ResumeLayout(false);
        }

        /// <summary>
        /// AcceptButton is the primary button for every set, and each button's DialogResult closes
        /// the modal form when clicked.
        /// </summary>
        private void SetupButtons()
        {
            switch (_dialogButtons)
            {
                case ButterDialogButtons.OK:
                    buttonPrimary.Text = "OK";
                    buttonPrimary.DialogResult = DialogResult.OK;
                    AcceptButton = buttonPrimary;
                    // Escape also clicks OK, so dismissing by keyboard returns DialogResult.OK.
                    CancelButton = buttonPrimary;
                    buttonSecondary.Visible = false;
                    break;

                case ButterDialogButtons.YesNo:
                    buttonPrimary.Text = "Yes";
                    buttonPrimary.DialogResult = DialogResult.Yes;

                    buttonSecondary.Text = "No";
                    buttonSecondary.DialogResult = DialogResult.No;
                    buttonSecondary.Visible = true;

                    AcceptButton = buttonPrimary;
                    // Escape maps to No, so keyboard dismissal never returns Yes.
                    CancelButton = buttonSecondary;
                    break;

                case ButterDialogButtons.OKCancel:
                    buttonPrimary.Text = "OK";
                    buttonPrimary.DialogResult = DialogResult.OK;

                    buttonSecondary.Text = "Cancel";
                    buttonSecondary.DialogResult = DialogResult.Cancel;
                    buttonSecondary.Visible = true;

                    AcceptButton = buttonPrimary;
                    CancelButton = buttonSecondary;
                    break;
            }
        }

        private void SetupIcon()
        {
            Icon systemIcon;

            switch (_dialogIcon)
            {
                case ButterDialogIcon.Warning:
                    systemIcon = SystemIcons.Warning;
                    break;

                case ButterDialogIcon.Error:
                    systemIcon = SystemIcons.Error;
                    break;

                case ButterDialogIcon.Question:
                    systemIcon = SystemIcons.Question;
                    break;

                // Information and any value outside the enum fall back to the information icon.
                default:
                    systemIcon = SystemIcons.Information;
                    break;
            }

            pictureIcon.Image = systemIcon.ToBitmap();
            // The bitmap is this dialog's own copy, so it goes with the dialog.
            Image iconImage = pictureIcon.Image;
            // The lambda captures the local rather than reading pictureIcon.Image, so the bitmap
            // assigned here is the one disposed even if the PictureBox image changes later.
            Disposed += (_, __) => iconImage.Dispose();
        }

        /// <summary>
        /// Resets sizes on every call, then places buttons from the panel's right edge. The 12 px
        /// margin matches the panel's right padding, and y 14 centers a 28 px button in the 56 px
        /// panel.
        /// </summary>
        private void LayoutButtons()
        {
            buttonPrimary.Size = new Size(90, 28);
            buttonSecondary.Size = new Size(90, 28);

            // Visible reads false until the dialog is shown, so the button set decides the layout.
            if (_dialogButtons != ButterDialogButtons.OK)
            {
                // At the default width 430, secondary x = 430 - 12 - 90 = 328 and primary x = 328
                // - 8 - 90 = 230. The primary button therefore sits left of the secondary with an
                // 8 px gap.
                buttonSecondary.Location = new Point(
                    panelBottom.ClientSize.Width - 12 - 90,
                    14);

                buttonPrimary.Location = new Point(
                    buttonSecondary.Left - 8 - 90,
                    14);
            }
            else
            {
                // With one button the primary takes the right-most slot, x 328 at the default
                // width.
                buttonPrimary.Location = new Point(
                    panelBottom.ClientSize.Width - 12 - 90,
                    14);
            }
        }

        /// <summary>
        /// Picks each color from the light or dark set once. In light mode buttons reuse the form
        /// background, and in dark mode they take the input background.
        /// </summary>
        private void ApplyDialogTheme()
        {
            bool dark = ButterScrollThemeManager.IsDarkThemeActive(_theme);

            Color formBack = dark
                ? ButterScrollThemeManager.ThemeDarkFormBack
                : ButterScrollThemeManager.ThemeLightFormBack;

            Color surfaceBack = dark
                ? ButterScrollThemeManager.ThemeDarkSurfaceBack
                : ButterScrollThemeManager.ThemeLightSurfaceBack;

            Color border = dark
                ? ButterScrollThemeManager.ThemeDarkBorder
                : ButterScrollThemeManager.ThemeLightBorder;

            Color text = dark
                ? ButterScrollThemeManager.ThemeDarkText
                : ButterScrollThemeManager.ThemeLightText;

            Color buttonBack = dark
                ? ButterScrollThemeManager.ThemeDarkInputBack
                : ButterScrollThemeManager.ThemeLightFormBack;

            Color hover = dark
                ? ButterScrollThemeManager.ThemeDarkAccentHover
                : ButterScrollThemeManager.ThemeLightAccentHover;

            Color pressed = dark
                ? ButterScrollThemeManager.ThemeDarkAccentPressed
                : ButterScrollThemeManager.ThemeLightAccentPressed;

            BackColor = formBack;

            // The message area uses the surface color while the button strip keeps the form color,
            // which separates the two bands.
            panelTop.BackColor = surfaceBack;
            panelBottom.BackColor = formBack;

            labelMessage.ForeColor = text;
            // Matches panelTop so the label shows no box of its own behind the text.
            labelMessage.BackColor = surfaceBack;

            StyleButton(buttonPrimary, buttonBack, text, border, hover, pressed);
            // The secondary button is styled even when hidden, so it already matches whenever
            // SetupButtons shows it.
            StyleButton(buttonSecondary, buttonBack, text, border, hover, pressed);
        }

        /// <summary>
        /// Flat style is needed for the FlatAppearance colors to take effect, and
        /// UseVisualStyleBackColor false lets BackColor show instead of the system style.
        /// </summary>
        private static void StyleButton(
            Button btn,
            Color backColor,
            Color foreColor,
            Color borderColor,
            Color hoverColor,
            Color pressedColor)
        {
            btn.FlatStyle = FlatStyle.Flat;
            btn.UseVisualStyleBackColor = false;
            btn.BackColor = backColor;
            btn.ForeColor = foreColor;
            btn.FlatAppearance.BorderSize = 1;
            btn.FlatAppearance.BorderColor = borderColor;
            btn.FlatAppearance.MouseOverBackColor = hoverColor;
            btn.FlatAppearance.MouseDownBackColor = pressedColor;
        }
    }
}
