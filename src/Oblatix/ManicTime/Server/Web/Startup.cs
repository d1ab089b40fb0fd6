using Microsoft.AspNetCore.Authorization;
using Oblatix.ManicTime.Server.Ui;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// The request pipeline of the server.
/// </summary>
public class Startup
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddControllers(options => options.Filters.Add<ExceptionStatusCodeFilter>()).AddNewtonsoftJson();
        services.AddAuthorization();
        services.AddSingleton<IAuthorizationMiddlewareResultHandler, StatusCodeAuthorizationResultHandler>();
    }

    public void Configure(IApplicationBuilder app)
    {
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
