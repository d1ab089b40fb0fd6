/*
 * Gets the allowed operations for a single user by wrapping it in a one-element array for the
 * batch operation lookup.
 */
using Oblatix.ManicTime.Shared.Users;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

public static class UserServiceExtensions
{
    public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(this IUserService userService,
        ServerUser user, int currentUserId,
        CancellationToken cancellationToken = default)
    {
        var result = await userService.GetServerUserOperations(new[] { user }, currentUserId, cancellationToken)
            .ConfigureAwait(false);

        // Single throws unless the batch result has exactly one entry, so this relies on one entry
        // per user passed in.
        return result.Single().Value;
    }
}
