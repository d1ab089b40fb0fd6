namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

/// <summary>
/// A dependency of the user service that none of its members calls.
/// </summary>
public class TagCombinationListDatabase
{
}
