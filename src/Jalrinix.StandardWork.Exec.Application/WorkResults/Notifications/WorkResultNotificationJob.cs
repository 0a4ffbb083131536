/*
 * Background job that loads a work result through IWorkResultProvider under the queued tenant and
 * hands it to WorkResultNotifier.
 */
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Jalrinix.StandardWork.Exec.WorkResults.Notifications;

public class WorkResultNotificationJob : AsyncBackgroundJob<WorkResultNotificationJobArgs>, ITransientDependency
{
    private readonly IWorkResultProvider _workResultProvider;
    public ICurrentTenant CurrentTenant { get; set; }


    public WorkResultNotificationJob(IWorkResultProvider workResultProvider, WorkResultNotifier resultNotifier)
    {
        _workResultProvider = workResultProvider;
        ResultNotifier = resultNotifier;
    }

    public WorkResultNotifier ResultNotifier { get; protected set; }

    /// <summary>
    /// The unit of work spans the tenant switch, the load and the notification.
    /// </summary>
    [UnitOfWork]
    public override async Task ExecuteAsync(WorkResultNotificationJobArgs args)
    {
        using (CurrentTenant.Change(args.TenantId))
        {
            var storage = await _workResultProvider.GetAsync(args.WorkResultId);
            // A result that no longer resolves ends the job quietly, without logging or notifying.
            if (storage == null)
            {
                return;
            }

            await ResultNotifier.NotifyAsync(storage);
        }
    }
}
