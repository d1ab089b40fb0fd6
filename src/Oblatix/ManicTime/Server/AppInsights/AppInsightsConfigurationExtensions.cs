/*
 * Reads the sampling settings from options and, when a percentage from 0 to 100 is set, rebuilds
 * the processor chain of the default telemetry sink. A processor that can force selected items to
 * 100% is added only if categories or a severity level are configured, and it runs ahead of the
 * standard sampling. The chain is then built and the settings are logged. With no percentage, or
 * one out of range, the chain is left untouched.
 */
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.AppInsights;

public static class AppInsightsConfigurationExtensions
{
	/// <summary>
	///   Configures Application Insights sampling
	/// </summary>
	/// <param name="app">The application builder.</param>
	public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
	{
		AppInsightsSamplingSettings samplingSettings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>()!.Value;
		
		// A null Percentage fails this pattern, so sampling stays off; 150 or -1 is skipped the
		// same way.
		if (samplingSettings.Percentage is >= 0 and <= 100)
		{
			var builder = app.ApplicationServices.GetService<TelemetryConfiguration>()!.DefaultTelemetrySink.TelemetryProcessorChainBuilder;
			
			if (samplingSettings.ExcludedCategories != null || samplingSettings.ExcludedMinSeverityLevel != null)
				builder.Use(next => new ExtendedSamplingTelemetryProcessor(next, samplingSettings.ExcludedCategories, samplingSettings.ExcludedMinSeverityLevel));

			// For example, ["Event","Exception"] becomes "Event;Exception". A null value excludes
			// no types.
			string? telemetryTypes = samplingSettings.ExcludedTypes != null ? string.Join(";", samplingSettings.ExcludedTypes) : null;
			builder.UseSampling(samplingSettings.Percentage.Value, telemetryTypes);
			
			// Without Build, the processors added above do not take effect.
			builder.Build();
			ILogger logger = app.ApplicationServices.GetService<ILoggerFactory>()!.CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName!);
			logger.LogInformation("Sampling enabled: " + samplingSettings.ToJson());
		}
		
		return app;
	}
}
