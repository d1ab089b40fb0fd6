namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent;

/// <summary>
/// A dependency of the user service that none of its members calls.
/// </summary>
public class AssignmentUpdaterFactory
{
}
