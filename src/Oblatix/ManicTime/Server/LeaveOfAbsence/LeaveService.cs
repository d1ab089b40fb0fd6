namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// A dependency of the user service that none of its members calls.
/// </summary>
public class LeaveService
{
}

/// <summary>
/// A dependency of the user service that none of its members calls.
/// </summary>
public class LeaveTypeDatabase
{
}
