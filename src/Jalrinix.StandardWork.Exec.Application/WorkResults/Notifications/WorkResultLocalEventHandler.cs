/*
 * Reacts to work result state changes by queueing a notification job when a result succeeds or
 * enters execution audit.
 */
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.Uow;

namespace Jalrinix.StandardWork.Exec.WorkResults.Notifications;

public class WorkResultLocalEventHandler : ILocalEventHandler<WorkResultStateChangedEventData>, ITransientDependency
{
    private readonly IBackgroundJobManager _backgroundJobManager;

    public WorkResultLocalEventHandler(IBackgroundJobManager backgroundJobManager)
    {
        _backgroundJobManager = backgroundJobManager;
    }

    /// <summary>
    /// ABP applies UnitOfWork through interception, which needs the method to be virtual. Other
    /// statuses fall through without queueing anything.
    /// </summary>
    [UnitOfWork]
    public virtual async Task HandleEventAsync(WorkResultStateChangedEventData eventData)
    {
        if (eventData.Entity.WorkExecStatus == WorkflowStatus.Success ||
            eventData.Entity.WorkExecStatus == WorkflowStatus.WaitForExecutionAudit)
        {
            // Only ids are queued, so the job reads the result as it stands when the job runs.
            await _backgroundJobManager.EnqueueAsync(new WorkResultNotificationJobArgs()
            {
                TenantId = eventData.Entity.TenantId,
                WorkResultId = eventData.Entity.Id
            });
        }
    }
}
