/*
 * Wires requests from the Blazor UI into the ASP.NET Core pipeline. One method adds the
 * authentication middleware; the other maps the remote-request endpoint at "ui-api/requests" and
 * puts an authorization filter on it.
 */
using Oblatix.ManicTime.Shared.Ipc;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;

namespace Oblatix.ManicTime.Server.Ui;

/// <summary>
/// HTTP requests from the Blazor server application.
/// </summary>
public static class UiConfigurationExtensions
{
    public static IApplicationBuilder UseUiRequestsAuthentication(this IApplicationBuilder app)
    {
        return app.UseMiddleware<UiRequestAuthenticationMiddleware>();
    }

    public static RouteHandlerBuilder MapUiRequests(this IEndpointRouteBuilder endpoints)
    {
        return endpoints.MapRemoteRequests("ui-api/requests")
            .AddEndpointFilter<UiRequestAuthorizationFilter>();
    }
}
