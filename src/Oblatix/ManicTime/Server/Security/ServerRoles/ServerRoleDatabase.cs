/*
 * Stores server roles as documents under the name "role", keyed by role id. It also turns a user's
 * role memberships into the set of operations that user may run, and the request middleware wraps
 * that set in an AuthorizationToken.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Roles;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Security;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>
/// The server roles: the administrators role may run every operation, any other role writes; the
/// default role holds every user.
/// </summary>
public class ServerRoleDatabase(DocumentDatabase documentDatabase)
{
    public const string AdministratorsRoleId = "administrators";
    private const string DocumentName = "role";

    public Task<RoleModel[]> GetRolesAsync(CancellationToken cancellationToken = default) => documentDatabase.GetAllAsync<RoleModel>(DocumentName, cancellationToken);

    public Task SaveAsync(RoleModel role, CancellationToken cancellationToken = default) => documentDatabase.SaveAsync(DocumentName, role.RoleId, role, cancellationToken);

    /// <summary>
    /// Merges the operations of each role that is the default or lists the user by name, ignoring
    /// case. A user in administrators gets every Operation value. A user in only the default users
    /// role gets Write alone. A user in no role, where no default role exists, gets an empty set.
    /// </summary>
    public async Task<IReadOnlySet<Operation>> GetOperationsAsync(string username, CancellationToken cancellationToken = default)
    {
        var operations = new HashSet<Operation>();
        foreach (var role in await GetRolesAsync(cancellationToken).ConfigureAwait(false))
        {
            if (role.IsDefault == true || role.Users.Contains(username, StringComparer.OrdinalIgnoreCase))
            {
                // The set drops duplicates, so membership in several write roles still yields a
                // single Write.
                operations.UnionWith(role.RoleId == AdministratorsRoleId ? Enum.GetValues<Operation>() : [Operation.Write]);
            }
        }

        return operations;
    }
}
