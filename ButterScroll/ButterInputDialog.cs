/*
 * Prompts for one line of text in a modal, themed window and reports whether the user confirmed
 * it. The static ShowDialog builds the dialog; the constructor normalises the theme, creates the
 * fixed-size controls, fills the prompt and text box, and colours them from
 * ButterScrollThemeManager. The native title bar is coloured through DWM only once a window handle
 * exists, so OnHandleCreated posts TryApplyTitleBarTheme after the constructor's own attempt has
 * usually returned early. After the modal loop ends, ShowDialog reads InputText inside its using
 * block, before the dialog is disposed. The normalised theme in _theme is the one piece of state
 * that both colour methods share.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ButterScroll
{
    /// <summary>
    /// Themed single-line text prompt with OK and Cancel; the result comes back through the static
    /// ShowDialog.
    /// </summary>
    public class ButterInputDialog : Form
    {
        /// <summary>
        /// Normalised once in the constructor; ApplyDialogTheme and TryApplyTitleBarTheme both read
        /// it, so the body and the title bar agree on dark or light.
        /// </summary>
        private readonly string _theme;

        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_CAPTION_COLOR = 35;
        private const int DWMWA_TEXT_COLOR = 36;

        /// <summary>
        /// Every caller ignores the returned HRESULT, so a failed call just leaves the system
        /// default title bar.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(
            IntPtr hwnd,
            int dwAttribute,
            ref int pvAttribute,
            int cbAttribute);

        private Label labelPrompt;
        private TextBox textBoxInput;
        private Panel panelBottom;
        private Button buttonOK;
        private Button buttonCancel;

        /// <summary>
        /// Leading and trailing whitespace is always stripped from the returned text.
        /// </summary>
        public string InputText => textBoxInput.Text.Trim();

        private ButterInputDialog(string title, string prompt, string defaultValue = "", string theme = null)
        {
            _theme = ButterScrollThemeManager.NormalizeTheme(theme);

            // Must run first: every line below writes to labelPrompt, textBoxInput or the form,
            // and the controls are null until this creates them.
            InitializeComponent();

            SetStyle(
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.UserPaint,
                true);
            UpdateStyles();

            Text = title;

            labelPrompt.Text = prompt;

            // A null defaultValue shows as an empty box, yet ShowDialog hands that same null back
            // on cancel.
            textBoxInput.Text = defaultValue;

            ApplyDialogTheme();
            // Usually returns early because no handle exists yet; OnHandleCreated applies it
            // later.
            TryApplyTitleBarTheme();

            // Focus is set only once the form is shown; the caret moves to the end so the default
            // value can be extended rather than overwritten.
            Shown += (_, __) =>
            {
                textBoxInput.Focus();
                textBoxInput.SelectionStart = textBoxInput.TextLength;
            };
        }

        /// <summary>
        /// Same DWM title bar colouring as ButterDialog: skipped without a handle, failures
        /// swallowed, and 0xFFFFFFFF restoring the defaults in light mode.
        /// </summary>
        private void TryApplyTitleBarTheme()
        {
            try
            {
                // In the constructor no handle exists yet, and reading Handle there would force
                // the window to be created early, so the guard returns instead.
                if (!IsHandleCreated)
                    return;

                bool isDark = ButterScrollThemeManager.IsDarkThemeActive(_theme);
                // DWM reads this attribute as a 4-byte BOOL, hence an int of 1 or 0 rather than a
                // C# bool.
                int useImmersiveDarkMode = isDark ? 1 : 0;

                DwmSetWindowAttribute(
                    Handle,
                    DWMWA_USE_IMMERSIVE_DARK_MODE,
                    ref useImmersiveDarkMode,
                    Marshal.SizeOf<int>());

                if (isDark)
                {
                    // The caption uses the same surface colour as the dark button strip, so the
                    // title bar and the bottom panel match.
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
                    // unchecked is needed because 0xFFFFFFFF exceeds int.MaxValue; the cast keeps
                    // the bit pattern, giving -1.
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
        /// Returns true with the trimmed text only when OK is pressed (or Enter). Any other close
        /// returns false and hands back defaultValue unchanged, not the edited text.
        /// </summary>
        public static bool ShowDialog(
            IWin32Window owner,
            string title,
            string prompt,
            out string value,
            string defaultValue = "",
            string theme = null)
        {
            using (var dialog = new ButterInputDialog(title, prompt, defaultValue, theme))
            {
                // A null owner shows the dialog unowned; otherwise CenterParent centres it on the
                // owner.
                DialogResult result = owner == null
                    ? dialog.ShowDialog()
                    : dialog.ShowDialog(owner);

                // Only OK counts as confirmation; the Cancel button, Esc through CancelButton and
                // the title bar close box all return Cancel.
                if (result == DialogResult.OK)
                {
                    // Read before the using block disposes the dialog; for example "  abc " typed
                    // by the user comes back as "abc".
                    value = dialog.InputText;
                    return true;
                }

                // The out parameter must be assigned on every path, so a cancelled prompt gives
                // the caller its own defaultValue back.
                value = defaultValue;
                return false;
            }
        }

        /// <summary>
        /// Defers the title bar theming until the handle exists and the current message is handled;
        /// exceptions are ignored.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            try
            {
                // The handle exists at this point, which BeginInvoke requires; the catch swallows
                // any failure to post the call.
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
        /// Fixed 430x150 layout in raw pixels with auto scaling off. Buttons sit at fixed x=220 and
        /// x=316 with no relayout, which fits only this width.
        /// </summary>
        private void InitializeComponent()
        {
            labelPrompt = new Label();
            textBoxInput = new TextBox();
            panelBottom = new Panel();
            buttonOK = new Button();
            buttonCancel = new Button();

            SuspendLayout();

            AutoScaleMode = AutoScaleMode.None;
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;

            ClientSize = new Size(430, 150);

            labelPrompt.Location = new Point(18, 18);
            labelPrompt.Size = new Size(390, 20);
            labelPrompt.AutoSize = false;

            textBoxInput.Location = new Point(18, 48);
            textBoxInput.Size = new Size(390, 23);

            panelBottom.Dock = DockStyle.Bottom;
            panelBottom.Height = 56;
            panelBottom.Padding = new Padding(12, 10, 12, 10);

            buttonOK.Text = "OK";
            buttonOK.Size = new Size(90, 28);
            buttonOK.Location = new Point(220, 14);
            buttonOK.DialogResult = DialogResult.OK;

            buttonCancel.Text = "Cancel";
            buttonCancel.Size = new Size(90, 28);
            buttonCancel.Location = new Point(316, 14);
            buttonCancel.DialogResult = DialogResult.Cancel;

            AcceptButton = buttonOK;
            CancelButton = buttonCancel;

            panelBottom.Controls.Add(buttonOK);
            panelBottom.Controls.Add(buttonCancel);

            Controls.Add(labelPrompt);
            Controls.Add(textBoxInput);
            Controls.Add(panelBottom);

            ResumeLayout(false);
        }

        /// <summary>
        /// Picks each colour from the dark or light set, then assigns them: the form and the prompt
        /// share formBack so the label blends in, the text box gets its own input colour, and both
        /// buttons get identical styling.
        /// </summary>
        private void ApplyDialogTheme()
        {
            bool dark = ButterScrollThemeManager.IsDarkThemeActive(_theme);

            Color formBack = dark
                ? ButterScrollThemeManager.ThemeDarkFormBack
                : ButterScrollThemeManager.ThemeLightFormBack;

            Color inputBack = dark
                ? ButterScrollThemeManager.ThemeDarkInputBack
                : ButterScrollThemeManager.ThemeLightInputBack;

            // In dark mode the button strip uses the surface colour, unlike the form background
            // above it.
            Color bottomBack = dark
                ? ButterScrollThemeManager.ThemeDarkSurfaceBack
                : ButterScrollThemeManager.ThemeLightFormBack;

            Color border = dark
                ? ButterScrollThemeManager.ThemeDarkBorder
                : ButterScrollThemeManager.ThemeLightBorder;

            Color text = dark
                ? ButterScrollThemeManager.ThemeDarkText
                : ButterScrollThemeManager.ThemeLightText;

            // Dark buttons take the input background, matching the text box; light buttons take
            // the form background.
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

            labelPrompt.BackColor = formBack;
            labelPrompt.ForeColor = text;

            textBoxInput.BackColor = inputBack;
            textBoxInput.ForeColor = text;
            textBoxInput.BorderStyle = BorderStyle.FixedSingle;

            panelBottom.BackColor = bottomBack;

            StyleButton(buttonOK, buttonBack, text, border, hover, pressed);
            StyleButton(buttonCancel, buttonBack, text, border, hover, pressed);
        }

        /// <summary>
        /// Same helper as in ButterDialog; the FlatAppearance colours below take effect only
        /// because FlatStyle is Flat.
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
            // Hover and pressed use the accent colours, so a button changes its fill under the
            // mouse while its border colour stays fixed.
            btn.FlatAppearance.MouseOverBackColor = hoverColor;
            btn.FlatAppearance.MouseDownBackColor = pressedColor;
        }
    }
}
