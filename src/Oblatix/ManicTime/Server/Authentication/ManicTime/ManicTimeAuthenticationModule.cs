/*
 * Registers the built-in sign-in services with Autofac: the password hasher, an accessor that
 * reads the signed-in user and permissions of the current request, and a startup service that
 * creates the first administrator. The accessor reads what UiRequestAuthenticationMiddleware
 * stored in HttpContext.Items under the ServerUser and AuthorizationToken types. The administrator
 * service writes users and roles only when the user store is empty.
 */
using System.Security.Cryptography;
using Autofac;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Roles;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Sign-in of built-in users and the signed-in user's permissions.
/// </summary>
public class ManicTimeAuthenticationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<PasswordHasher>().SingleInstance();
        // No lifetime is set, so each resolve gets a new accessor. It keeps no state and reads the
        // current HttpContext on every access.
        builder.RegisterType<SignedInUserAccessor>().As<IUserAccessor>().As<IAuthorizationTokenAccessor>();
        builder.RegisterType<FirstAdministratorStartupService>().As<IStartupService>().SingleInstance();
    }
}

/// <summary>
/// The user and permissions that UiRequestAuthenticationMiddleware signed in for the request.
/// </summary>
public class SignedInUserAccessor(IHttpContextAccessor httpContextAccessor) : IUserAccessor, IAuthorizationTokenAccessor
{
    /// <summary>
    /// With no current HttpContext this yields null, even though the type is declared non-null.
    /// </summary>
    public ServerUser User => (ServerUser)httpContextAccessor.HttpContext?.Items[typeof(ServerUser)]!;

    /// <summary>
    /// Requests the middleware did not sign in get AuthorizationToken.Empty, so callers always have
    /// a token to check.
    /// </summary>
    public AuthorizationToken Token => httpContextAccessor.HttpContext?.Items[typeof(AuthorizationToken)] as AuthorizationToken ?? AuthorizationToken.Empty;
}

/// <summary>
/// At the first start, with no user stored, creates the administrator "admin" with a random
/// password and prints both once; it is the only way in.
/// </summary>
public class FirstAdministratorStartupService(IUserDatabase userDatabase, IUserService userService, ServerRoleDatabase serverRoleDatabase) : IStartupService
{
    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // Users marked as deleted are counted too, so a store whose users were all deleted gets no
        // new administrator.
        var users = await userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);
        if (users.Length == 0)
        {
            // Draws 16 characters with the cryptographic random generator from an alphabet that
            // leaves out l, o, I, O, 0 and 1.
            var password = RandomNumberGenerator.GetString("abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789", 16);
            var admin = await userService.CreateUserAsync(userService.CreateUserSource("admin", "Administrator", password), cancellationToken).ConfigureAwait(false);
            // The new user is the only member of the administrators role, which ServerRoleDatabase
            // maps to every operation.
            await serverRoleDatabase.SaveAsync(new RoleModel { RoleId = ServerRoleDatabase.AdministratorsRoleId, Name = "Administrators", Users = [admin.Username] }, cancellationToken).ConfigureAwait(false);
            // IsDefault makes this role apply to every user, even with an empty Users list, so
            // every user gets Write.
            await serverRoleDatabase.SaveAsync(new RoleModel { RoleId = "users", Name = "Users", Users = [], IsDefault = true }, cancellationToken).ConfigureAwait(false);

            // The message goes to both the console and the application log.
            var message = $"Administrator created: user name {admin.Username}, password {password}";
            ConsoleWriter.Info(message);
            ApplicationLog.WriteInfo(message);
        }

        return StartupServiceStartResult.Completed;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
