/*
 * Holds general application settings persisted by GeneralConfigStore; defaults are the System
 * theme with update checks and notification bubbles on.
 */
namespace ButterScrollUpdater;
public class GeneralConfig
{
	public bool StartMinimizedToTray { get; set; }

	public string Theme { get; set; } = "System";

	public bool AutoRefreshSmoothScrolling { get; set; }

	public int AutoRefreshDelaySeconds { get; set; }

	public bool AutoCheckUpdates { get; set; } = true;

	public bool ShowStatusNotificationBubble { get; set; } = true;

	public DateTime? LastUpdateCheckUtc { get; set; }

	public DateTime? SnoozeUntilUtc { get; set; }
}
