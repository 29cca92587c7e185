/*
 * Application-wide mediator messages; App broadcasts ApplicationClosing when exiting.
 */
namespace taltarex.Downloader.UI.Enums
{
	public enum ApplicationGlobalMessage
	{
		ApplicationClosing,
		CheckForUpdates
	}
}
