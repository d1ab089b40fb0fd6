namespace Oblatix.ManicTime.Server.Ui;

/// <summary>
/// Answers 401 to a UI request that is not signed in.
/// </summary>
public class UiRequestAuthorizationFilter : IEndpointFilter
{
    public ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        return context.HttpContext.User.Identity?.IsAuthenticated == true
            ? next(context)
            : ValueTask.FromResult<object?>(Results.Unauthorized());
    }
}
