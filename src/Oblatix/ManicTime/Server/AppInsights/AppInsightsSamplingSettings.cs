using Microsoft.ApplicationInsights.DataContracts;

namespace Oblatix.ManicTime.Server.AppInsights;

/// <summary>
/// Bound from options. Sampling stays off unless Percentage is set to a value from 0 to 100.
/// </summary>
public class AppInsightsSamplingSettings
{
	public double? Percentage { get; set; } // normal configuration field is named MaxTelemetryItemsPerSecond, but we prefer Percentage for simple value setup
	public string[]? ExcludedTypes { get; set; } // telemetry of the listed types is not sampled, joined into a semicolon-separated list, none excluded when null
	/// <summary>
	/// Prefixes are matched without regard to case.
	/// </summary>
	public string[]? ExcludedCategories { get; set; } // sends all telemetry to App Insights, but these categories are logged in 100% (array of string on start of the category name), excludes none when null
	public SeverityLevel? ExcludedMinSeverityLevel { get; set; } // same for major severity level and higher, lower than this are logged with set percentage, excludes none when null
}
