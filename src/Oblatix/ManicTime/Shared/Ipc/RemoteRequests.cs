using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.Ipc;

/// <summary>
/// Handles the remote requests of one type.
/// </summary>
public interface IRemoteRequestHandler
{
    string RequestType { get; }

    Task<object?> HandleAsync(JObject request, CancellationToken cancellationToken);
}

public static class RemoteRequestsEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Maps a POST route that hands a JSON request, {"type": "...", ...}, to the handler
    /// registered for its type and answers with the handler's result; a type with no handler
    /// answers 404.
    /// </summary>
    public static RouteHandlerBuilder MapRemoteRequests(this IEndpointRouteBuilder endpoints, string pattern)
    {
        return endpoints.MapPost(pattern, async (HttpContext context) =>
        {
            using var reader = new StreamReader(context.Request.Body);
            var request = JObject.Parse(await reader.ReadToEndAsync(context.RequestAborted));
            var handler = context.RequestServices.GetServices<IRemoteRequestHandler>().FirstOrDefault(a => a.RequestType == (string?)request["type"]);
            return handler == null
                ? Results.NotFound()
                : Results.Text(JsonConvert.SerializeObject(await handler.HandleAsync(request, context.RequestAborted)), "application/json");
        });
    }
}
