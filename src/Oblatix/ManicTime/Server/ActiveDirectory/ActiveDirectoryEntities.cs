/*
 * Plain immutable records for Active Directory domains, groups and users, where each group carries
 * its member users.
 */
namespace Oblatix.ManicTime.Server.ActiveDirectory;

public record ActiveDirectoryDomain(string Name);

public record ActiveDirectoryGroup(string Sid, string Name, IReadOnlyList<ActiveDirectoryUser> Users);

public record ActiveDirectoryUser(string Sid, string Name, string Username);
