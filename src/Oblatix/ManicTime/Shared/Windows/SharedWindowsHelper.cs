namespace Oblatix.ManicTime.Shared.Windows;

public static class SharedWindowsHelper
{
    /// <summary>
    /// The NetBIOS name of the domain the machine belongs to (its own name outside a domain).
    /// </summary>
    public static string GetMachineNetBiosDomain() => Environment.UserDomainName;
}
