/*
 * Recomputes statistics for work results, either for one result found by its identifier or for
 * every result in a start-time range. A call can do both: the single result is handled first, then
 * the range. Each `WorkResult` is mapped to a `WorkResultSto` and handed to
 * `StatisticHandlerManager`. Any exception is logged and rethrown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.StandardWork.Exec.Statistics.Dtos;
using Jalrinix.StandardWork.Exec.WorkResults;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Linq;
using Volo.Abp.SettingManagement;
using Volo.Abp.Uow;

namespace Jalrinix.StandardWork.Exec.Statistics;

public class WorkResultStatisticAppService : ExecAppService, IWorkResultStatisticAppService
{
    private readonly IWorkResultRepository _workResults;
    private readonly ISettingManager _settingManager;
    protected IStatisticHandlerManager StatisticHandlerManager { get; set; }

    public WorkResultStatisticAppService(IWorkResultRepository workResults,
        IStatisticHandlerManager statisticHandlerManager, ISettingManager settingManager)
    {
        _workResults = workResults;
        StatisticHandlerManager = statisticHandlerManager;
        _settingManager = settingManager;
    }
    [UnitOfWork]
    public async Task StatisticAsync(WorkStatisticRequestDto input)
    {
        try
        {
            // When there is no current tenant, `Guid.Empty` is passed as the tenant id for both
            // setting lookups.
            await _settingManager.GetOrNullForTenantAsync("Exec.EventPushSetting.AutoPush",
                CurrentTenant.Id ?? Guid.Empty);
            await _settingManager.GetOrNullForTenantAsync("Exec.EventPushSetting.PushAfterAudited",
                CurrentTenant.Id ?? Guid.Empty);
            if (input.WorkResultIdentity.HasValue)
            {
                var workResult = await _workResults.FindByIdentifier(input.WorkResultIdentity.Value);
                await StatisticHandlerManager.StatisticAsync(ObjectMapper.Map<WorkResult, WorkResultSto>(workResult));
            }

            // Range mode example: with Begin = day 1 and End = day 5, results starting on or after
            // day 1 with a non-null EndTime on or before day 5 qualify. Without End, results that
            // have not ended are included too.
            if (input.Begin.HasValue)
            {
                var query = (await _workResults.GetQueryableAsync()).Where(x => x.StartTime >= input.Begin)
                    .WhereIf(input.End.HasValue, x => x.EndTime != null && x.EndTime.Value <= input.End.Value)
                    .OrderBy(x => x.StartTime);

                // Results are processed one by one in ascending StartTime order.
                var workResults = await AsyncExecuter.ToListAsync(query);
                Logger.LogWarning(
                    $"本次计算总共{workResults.Count}条结果数据");
                foreach (var workResult in workResults)
                {
                    await StatisticHandlerManager.StatisticAsync(ObjectMapper.Map<WorkResult, WorkResultSto>(
                        workResult));
                    // Changes are flushed after each result, so each handler call's writes reach
                    // the database before the next result is processed.
                    await CurrentUnitOfWork.SaveChangesAsync();
                }

                return;
            }
        }
        catch (Exception e)
        {
            // The exception is rethrown with its stack trace, so callers and the method's unit of
            // work still see the failure.
            Logger.LogException(e);
            throw;
        }
    }
}
