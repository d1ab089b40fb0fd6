using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// Answers the exceptions that stand for a refused request with their status code: a refused
/// permission with 403, a missing object with 404 and an invalid operation with 400.
/// </summary>
public class ExceptionStatusCodeFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        int? statusCode = context.Exception switch
        {
            UnauthorizedAccessException => StatusCodes.Status403Forbidden,
            NotFoundException => StatusCodes.Status404NotFound,
            OperationValidationException => StatusCodes.Status400BadRequest,
            _ => null,
        };
        if (statusCode != null)
        {
            context.Result = new StatusCodeResult(statusCode.Value);
            context.ExceptionHandled = true;
        }
    }
}

/// <summary>
/// [Authorize] without a signed-in user answers 401, with one that lacks the permission 403.
/// </summary>
public class StatusCodeAuthorizationResultHandler : IAuthorizationMiddlewareResultHandler
{
    public Task HandleAsync(RequestDelegate next, HttpContext context, AuthorizationPolicy policy, PolicyAuthorizationResult authorizeResult)
    {
        if (authorizeResult.Succeeded)
        {
            return next(context);
        }

        context.Response.StatusCode = authorizeResult.Challenged ? StatusCodes.Status401Unauthorized : StatusCodes.Status403Forbidden;
        return Task.CompletedTask;
    }
}
