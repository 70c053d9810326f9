/*
 * Applies a light or dark colour scheme to a Windows Forms window and every control nested in it.
 * A theme string is normalized to Dark, Light or System, and System is resolved from the current
 * user's Windows app theme setting in the registry. ApplyTheme suspends layout, colours the form,
 * then walks the control tree recursively, choosing colours by control type. The public Theme*
 * properties expose the same palette.
 */
using Microsoft.Win32;

namespace ButterScrollUpdater;
public static class ButterScrollThemeManagerU
{
	private static readonly Color DarkFormBack = Color.FromArgb(92, 94, 100);
	private static readonly Color DarkSurfaceBack = Color.FromArgb(82, 84, 90);
	private static readonly Color DarkSurfaceBack2 = Color.FromArgb(76, 78, 84);
	private static readonly Color DarkInputBack = Color.FromArgb(66, 68, 74);
	private static readonly Color DarkBorder = Color.FromArgb(58, 60, 66);
	private static readonly Color DarkText = Color.FromArgb(244, 244, 246);
	private static readonly Color DarkMutedText = Color.FromArgb(220, 220, 224);
	private static readonly Color DarkAccentHover = Color.FromArgb(118, 120, 126);
	private static readonly Color DarkAccentPressed = Color.FromArgb(102, 104, 110);

	public static Color ThemeDarkFormBack => DarkFormBack;
	public static Color ThemeDarkSurfaceBack => DarkSurfaceBack;
	public static Color ThemeDarkSurfaceBack2 => DarkSurfaceBack2;
	public static Color ThemeDarkInputBack => DarkInputBack;
	public static Color ThemeDarkBorder => DarkBorder;
	public static Color ThemeDarkText => DarkText;
	public static Color ThemeDarkMutedText => DarkMutedText;
	public static Color ThemeDarkAccentHover => DarkAccentHover;
	public static Color ThemeDarkAccentPressed => DarkAccentPressed;
	public static Color ThemeLightFormBack => Color.FromArgb(245, 245, 250);
	public static Color ThemeLightSurfaceBack => Color.White;
	public static Color ThemeLightInputBack => SystemColors.Window;
	public static Color ThemeLightBorder => Color.FromArgb(210, 210, 218);
	public static Color ThemeLightText => Color.FromArgb(30, 30, 30);
	public static Color ThemeLightMutedText => Color.FromArgb(90, 90, 96);
	public static Color ThemeLightAccentHover => Color.FromArgb(230, 230, 236);
	public static Color ThemeLightAccentPressed => Color.FromArgb(218, 218, 224);
	/// <summary>
	/// Input is trimmed and compared case-insensitively, so " DARK " yields "Dark"; null, empty and
	/// unrecognized values all yield "Light".
	/// </summary>
	public static string NormalizeTheme(string theme)
	{
		return theme?.Trim().ToLowerInvariant() switch
		{
			"dark" => "Dark",
			"system" => "System",
			_ => "Light",
		};
	}

	/// <summary>
	/// Only a normalized "System" consults the registry.
	/// </summary>
	public static bool IsDarkThemeActive(string theme)
	{
		var normalized = NormalizeTheme(theme);
		if (normalized == "Dark")
		{
			return true;
		}
		if (normalized == "Light")
		{
			return false;
		}
		return IsSystemInDarkMode();
	}

	/// <summary>
	/// A null or disposed form is ignored. The finally block resumes layout even if colouring
	/// throws, unless the form was disposed meanwhile.
	/// </summary>
	public static void ApplyTheme(Form form, string theme)
	{
		if (form == null || form.IsDisposed || form.Disposing)
		{
			return;
		}
		try
		{
			form.SuspendLayout();
			if (IsDarkThemeActive(theme))
			{
				ApplyDarkTheme(form);
			}
			else
			{
				ApplyLightTheme(form);
			}
		}
		finally
		{
			if (!form.IsDisposed)
			{
				form.ResumeLayout(false);
				form.PerformLayout();
			}
		}
	}

	/// <summary>
	/// AppsUseLightTheme is a DWORD where 0 means apps use the dark theme. A missing key or value,
	/// a non-integer value or any exception gives false, so System falls back to light.
	/// </summary>
	private static bool IsSystemInDarkMode()
	{
		try
		{
			using var key = Registry.CurrentUser
				.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
			if (key != null)
			{
				var val = key.GetValue("AppsUseLightTheme");
				if (val is int i)
				{
					return i == 0;
				}
			}
		}
		catch
		{
		}
		return false;
	}

	private static void ApplyDarkTheme(Form form)
	{
		if (form.IsDisposed || form.Disposing)
		{
			return;
		}
		form.BackColor = DarkFormBack;
		form.ForeColor = DarkText;
		foreach (Control c in form.Controls)
		{
			ApplyDarkThemeToControl(c);
		}
	}

	/// <summary>
	/// Colours one control by type, then recurses into its children. Panels, including Panel
	/// subclasses, only get a background colour, and progress bars are left untouched.
	/// </summary>
	private static void ApplyDarkThemeToControl(Control ctrl)
	{
		if (ctrl == null || ctrl.IsDisposed || ctrl.Disposing)
		{
			return;
		}
		if (ctrl is Panel p)
		{
			p.BackColor = DarkSurfaceBack;
		}
		else if (ctrl is RichTextBox rtb)
		{
			rtb.BackColor = DarkInputBack;
			rtb.ForeColor = DarkText;
			rtb.BorderStyle = BorderStyle.FixedSingle;
		}
		else if (ctrl is TextBox tb)
		{
			tb.BackColor = DarkInputBack;
			tb.ForeColor = DarkText;
			tb.BorderStyle = BorderStyle.FixedSingle;
		}
		else if (ctrl is ProgressBar)
		{
		}
		else if (ctrl is Button btn)
		{
			// FlatAppearance colours only take effect with flat style and visual-style back colour
			// off; the border matches the fill so it blends in.
			btn.FlatStyle = FlatStyle.Flat;
			btn.UseVisualStyleBackColor = false;
			btn.BackColor = DarkInputBack;
			btn.ForeColor = DarkText;
			btn.FlatAppearance.BorderColor = DarkInputBack;
			btn.FlatAppearance.MouseOverBackColor = DarkAccentHover;
			btn.FlatAppearance.MouseDownBackColor = DarkAccentPressed;
		}
		else
		{
			ctrl.BackColor = DarkSurfaceBack;
			ctrl.ForeColor = DarkText;
		}
		// A Label has already passed through the final else; here it gets its colours again.
		if (ctrl is Label lbl)
		{
			lbl.BackColor = DarkSurfaceBack;
			lbl.ForeColor = DarkText;
		}
		foreach (Control c in ctrl.Controls)
		{
			ApplyDarkThemeToControl(c);
		}
	}

	private static void ApplyLightTheme(Form form)
	{
		if (form.IsDisposed || form.Disposing)
		{
			return;
		}
		form.BackColor = ThemeLightFormBack;
		form.ForeColor = ThemeLightText;
		foreach (Control c in form.Controls)
		{
			ApplyLightThemeToControl(c);
		}
	}

	private static void ApplyLightThemeToControl(Control ctrl)
	{
		if (ctrl == null || ctrl.IsDisposed || ctrl.Disposing)
		{
			return;
		}
		if (ctrl is Panel p)
		{
			p.BackColor = ThemeLightSurfaceBack;
		}
		else if (ctrl is RichTextBox rtb)
		{
			rtb.BackColor = ThemeLightInputBack;
			rtb.ForeColor = ThemeLightText;
			rtb.BorderStyle = BorderStyle.FixedSingle;
		}
		else if (ctrl is TextBox tb)
		{
			tb.BackColor = ThemeLightInputBack;
			tb.ForeColor = ThemeLightText;
			tb.BorderStyle = BorderStyle.FixedSingle;
		}
		else if (ctrl is ProgressBar)
		{
		}
		else if (ctrl is Button btn)
		{
			btn.FlatStyle = FlatStyle.Standard;
			btn.UseVisualStyleBackColor = true;
			btn.ForeColor = SystemColors.ControlText;
		}
		else
		{
			// In the light scheme a Label first gets the form background here, which the Label
			// check below replaces with the white surface colour.
			ctrl.BackColor = ThemeLightFormBack;
			ctrl.ForeColor = ThemeLightText;
		}
		if (ctrl is Label lbl)
		{
			lbl.BackColor = ThemeLightSurfaceBack;
			lbl.ForeColor = ThemeLightText;
		}
		foreach (Control c in ctrl.Controls)
		{
			ApplyLightThemeToControl(c);
		}
	}
}
