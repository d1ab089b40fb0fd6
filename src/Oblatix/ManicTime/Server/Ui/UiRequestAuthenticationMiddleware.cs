/*
 * Runs for every request. For paths under /ui-api that carry a Basic authorization header, it
 * looks up the built-in user by lower-cased name and verifies the password. On success it sets the
 * request principal and stores the ServerUser, plus an AuthorizationToken of the user's
 * operations, in HttpContext.Items, where SignedInUserAccessor reads them. The next middleware is
 * always called.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Ui;

/// <summary>
/// Signs in ui-api requests that carry HTTP Basic credentials of a built-in user whose password
/// matches and who is not locked; other requests go on without a user.
/// </summary>
public class UiRequestAuthenticationMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context, IUserDatabase userDatabase, PasswordHasher passwordHasher, ServerRoleDatabase serverRoleDatabase)
    {
        if (context.Request.Path.StartsWithSegments("/ui-api")
            && AuthenticationHeaderValue.TryParse(context.Request.Headers.Authorization, out var header)
            && header.Scheme == "Basic"
            && header.Parameter != null)
        {
            // Splits into at most two parts, so a password may contain colons: "ann:a:b" gives the
            // name "ann" and the password "a:b". A parameter that isn't Base64 makes
            // FromBase64String throw.
            var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter)).Split(':', 2);
            // The name is lower-cased before it is used as the user key of a built-in
            // ("ManicTime") user.
            var users = await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", credentials[0].ToLowerInvariant()), context.RequestAborted);
            var user = users.SingleOrDefault();
            // Nobody is signed in when the user is locked (has a lock secret), has no password
            // hash, or the header has no colon.
            if (user is { LockSecret: null, PasswordHash: not null } && credentials.Length == 2 && passwordHasher.VerifyPassword(user.PasswordHash, credentials[1]))
            {
                context.User = new ClaimsPrincipal(new ClaimsIdentity(
                    [new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString(CultureInfo.InvariantCulture)), new Claim(ClaimTypes.Name, user.Username)],
                    "Basic"));
                context.Items[typeof(ServerUser)] = user;
                context.Items[typeof(AuthorizationToken)] = new AuthorizationToken(await serverRoleDatabase.GetOperationsAsync(user.Username, context.RequestAborted));
            }
        }

        // Reached on success and failure alike, so deciding whether a user is required is left to
        // later handlers.
        await next(context);
    }
}
