/*
 * Runs as a periodic background worker on a 1,800,000 ms timer. Each run is wrapped in a unit of
 * work and returns at once while the _isRunning flag is set.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.Timing;
using Volo.Abp.Threading;
using Volo.Abp.Uow;

namespace Jalrinix.StandardWork.Exec.WorkResults;

/// <summary>
/// 结果数据修复作业
/// </summary>
public class ResultRepairJob : AsyncPeriodicBackgroundWorkerBase
{
    private bool _isRunning;
    public IClock Clock { get; set; }

    public ResultRepairJob(AbpAsyncTimer timer, IServiceScopeFactory serviceScopeFactory)
        : base(timer, serviceScopeFactory)
    {
        timer.Period = 1800000;//30分钟
        // With RunOnStart false, the first run waits a full period after the worker starts instead
        // of running immediately.
        timer.RunOnStart = false;
    }

    [UnitOfWork]
    protected override async Task DoWorkAsync(
        PeriodicBackgroundWorkerContext workerContext)
    {
        if (_isRunning)
        {
            return;
        }

        _isRunning = true;

        _isRunning = false;
    }
}
