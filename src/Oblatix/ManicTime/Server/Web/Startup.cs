using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// The request pipeline of the server; its configuration includes the settings file.
/// </summary>
public class Startup(IConfiguration configuration)
{
    private bool _appInsightsAdded;

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddControllers(options => options.Filters.Add<ExceptionStatusCodeFilter>()).AddNewtonsoftJson();
        services.AddAuthorization();
        services.AddSingleton<IAuthorizationMiddlewareResultHandler, StatusCodeAuthorizationResultHandler>();
        services.AddDataProtection();
        services.AddOptions<KeyManagementOptions>().Configure<IGlobalAppSettingsSnapshot, ILoggerFactory>(
            (options, snapshot, loggerFactory) => options.XmlRepository = new DataProtectionKeyRepository(snapshot, loggerFactory));

        // Application Insights only with a connection string in the settings: without one no
        // telemetry is collected or sent. Sampling is the fixed percentage that ConfigureAppInsights
        // sets, not the SDK's adaptive sampling, and no cloud instance metadata is asked for.
        if (configuration["appInsights:connectionString"] is { Length: > 0 } connectionString)
        {
            services.AddApplicationInsightsTelemetry(options =>
            {
                options.ConnectionString = connectionString;
                options.EnableAdaptiveSampling = false;
                options.EnableAzureInstanceMetadataTelemetryModule = false;
            });
            services.Configure<AppInsightsSamplingSettings>(configuration.GetSection("appInsights:sampling"));
            _appInsightsAdded = true;
        }
    }

    public void Configure(IApplicationBuilder app)
    {
        if (_appInsightsAdded)
        {
            app.ConfigureAppInsights();
        }

        app.UseRouting();
        app.UseUiRequestsAuthentication();
        app.UseAuthorization();
        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllers();
            endpoints.MapUiRequests();
        });
    }
}
