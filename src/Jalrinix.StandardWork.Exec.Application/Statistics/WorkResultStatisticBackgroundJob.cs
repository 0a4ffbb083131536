/*
 * Runs the statistic handler manager for one work result inside that result's tenant. ExecuteAsync
 * switches the current tenant to args.WorkResult.TenantId for the using block and restores the
 * previous tenant afterwards. CurrentTenant is a settable property, not a constructor argument.
 */
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.StandardWork.Exec.Statistics;

public class WorkResultStatisticBackgroundJob : AsyncBackgroundJob<WorkResultStatisticBackgroundJobArgs>, ITransientDependency
{
    private readonly IStatisticHandlerManager _statisticHandlerManager;
    public ICurrentTenant CurrentTenant { get; set; }

    public WorkResultStatisticBackgroundJob(IStatisticHandlerManager statisticHandlerManager)
    {
        _statisticHandlerManager = statisticHandlerManager;
    }

    public override async Task ExecuteAsync(WorkResultStatisticBackgroundJobArgs args)
    {
        using (CurrentTenant.Change(args.WorkResult.TenantId))
        {
            await _statisticHandlerManager.StatisticAsync(args.WorkResult);
        }
    }
}
