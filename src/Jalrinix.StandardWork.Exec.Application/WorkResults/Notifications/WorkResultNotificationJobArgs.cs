/*
 * Arguments queued for WorkResultNotificationJob: the tenant and result id.
 */
namespace Jalrinix.StandardWork.Exec.WorkResults.Notifications;

public class WorkResultNotificationJobArgs
{
    public Guid? TenantId { get; set; }
    public Guid WorkResultId { get; set; }
}
