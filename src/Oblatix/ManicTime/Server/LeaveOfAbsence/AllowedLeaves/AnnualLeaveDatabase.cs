namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// A dependency of the user service that none of its members calls.
/// </summary>
public class AnnualLeaveDatabase
{
}
