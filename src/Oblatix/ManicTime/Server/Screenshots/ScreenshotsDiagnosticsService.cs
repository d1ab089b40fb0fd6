namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// A dependency of the user service that none of its members calls.
/// </summary>
public class ScreenshotsDiagnosticsService
{
}
