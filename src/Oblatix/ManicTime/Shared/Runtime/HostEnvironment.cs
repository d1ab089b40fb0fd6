/*
 * Process-wide record of where the server runs, on premises unless set otherwise.
 */
namespace Oblatix.ManicTime.Shared.Runtime;

public enum HostEnvironmentType
{
    OnPremises,
    Cloud,
}

public static class HostEnvironment
{
    public static HostEnvironmentType Type { get; set; } = HostEnvironmentType.OnPremises;
}
