namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// What an administrator may do with a user.
/// </summary>
public enum ServerUserOperation
{
    Edit,
    Delete,
    Archive,
    Unarchive,
    Lock,
    Unlock,
    ResetPassword,
}

/// <summary>
/// Works out the operations on one user, from the authentication type, whether the user is the
/// current user and whether a seat is free.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLicenseLimit)
{
    public IReadOnlySet<ServerUserOperation> Build(ServerUser user)
    {
        var operations = new HashSet<ServerUserOperation>();
        if (user.Deleted)
        {
            return operations;
        }

        operations.Add(ServerUserOperation.Edit);
        var isCurrentUser = user.UserId == currentUserId;
        // Nobody deletes, archives or locks themselves; an archived user comes back only into a
        // free seat.
        if (!isCurrentUser)
        {
            operations.Add(ServerUserOperation.Delete);
            if (!user.Archived)
            {
                operations.Add(ServerUserOperation.Archive);
            }
            else if (isUserCountBelowLicenseLimit)
            {
                operations.Add(ServerUserOperation.Unarchive);
            }
        }

        // Passwords and locks belong to built-in users under built-in authentication.
        if (user.UserType == "ManicTime" && authenticationType == "ManicTime")
        {
            operations.Add(ServerUserOperation.ResetPassword);
            if (user.LockSecret != null)
            {
                operations.Add(ServerUserOperation.Unlock);
            }
            else if (!isCurrentUser)
            {
                operations.Add(ServerUserOperation.Lock);
            }
        }

        return operations;
    }
}

public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userAllowedOperationsBuilder)
{
    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user) => userAllowedOperationsBuilder.Build(user);
}
