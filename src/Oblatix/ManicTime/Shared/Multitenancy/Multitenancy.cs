/*
 * Reads whether multitenancy is on from the "multitenancy.enabled" app setting; the user context
 * scope types declare no members.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy;

public interface IMultitenancySettings
{
    bool Enabled { get; }
}

public class MultitenancySettings(GlobalAppSettings appSettings) : IMultitenancySettings
{
    /// <summary>
    /// Each read takes a fresh snapshot, so a changed setting shows at the next read.
    /// </summary>
    public bool Enabled => appSettings.GetSnapshot().MultitenancyEnabled();
}

public static class MultitenancySettingsExtensions
{
    public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("multitenancy.enabled");
}

public interface IUserContextScopeFactory
{
}

public class UserContextScopeFactory : IUserContextScopeFactory
{
}
