using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.AppInsights;

/// <summary>
/// Represents the processor that marks selected telemetry items to be kept at 100% regardless of the configured sampling.
/// </summary>
public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
{
	private readonly ITelemetryProcessor _next;
	private readonly string[]? _excludedCategories;
	private readonly SeverityLevel? _excludedMinSeverityLevel;
	
	/// <summary>
	/// Initializes a new instance of the <see cref="ExtendedSamplingTelemetryProcessor"/> class.
	/// Processor will log everything in the categories defined in excludedCategories, independent of the set sampling value
	/// </summary>
	/// <param name="next">Reference to the next processor.</param>
	public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[]? excludedCategories, SeverityLevel? excludedMinSeverityLevel)
	{
		_next = next ?? throw new ArgumentNullException(nameof(next));
		_excludedCategories = excludedCategories;
		_excludedMinSeverityLevel = excludedMinSeverityLevel;
	}

	/// <summary>
	/// Processes the specified telemetry item.
	/// </summary>
	/// <param name="telemetry">The telemetry item to process.</param>
	public void Process(ITelemetry telemetry)
	{
		// Items that do not support sampling pass through unchanged.
		if (telemetry is ISupportSampling samplingTelemetry)
		{
			// Determines whether the telemetry item should be sampled at 100% or by the originally set sampling.
			if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
				samplingTelemetry.SamplingPercentage = 100;
		}
		// Every item is always forwarded. This processor only raises the percentage and never
		// drops anything.
		_next.Process(telemetry);
	}

	private bool IsExcludedSeverityLevel(ITelemetry telemetry)
	{
		if (_excludedMinSeverityLevel.HasValue)
		{
			// Only trace telemetry is checked by severity. Other kinds can be kept in full only
			// through the category rule.
			if (telemetry is TraceTelemetry traceTelemetry)
			{
				// This is a lifted comparison, so a trace with no severity compares false and is
				// sampled normally.
				return traceTelemetry.SeverityLevel >= _excludedMinSeverityLevel;
			}
		}
		return false;
	}
	
	private bool IsExcludedCategory(ITelemetry telemetry)
	{
		// Matches are made by prefix, so "Oblatix.ManicTime" covers "Oblatix.ManicTime.Server". An
		// empty list, or a missing or blank CategoryName, means the item is not excluded.
		if (_excludedCategories?.Any() is true && telemetry is ISupportProperties props && props.Properties.TryGetValue("CategoryName", out string? categoryName) && !string.IsNullOrWhiteSpace(categoryName))
			return _excludedCategories.Any(c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
		return false;
	}
}
