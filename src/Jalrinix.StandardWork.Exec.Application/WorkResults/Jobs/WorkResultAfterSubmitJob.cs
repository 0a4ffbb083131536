/*
 * Background job that runs after a work result is submitted. Under the job's tenant it reloads the
 * result and its work, maps the result to its DTO through WorkResultAppService, and publishes it
 * as a distributed WorkResultEto. The load, map and publish all run inside one unit of work, and
 * the event only leaves once that unit completes.
 */
using System.Linq.Expressions;
using Jalrinix.StandardWork.Exec.AppServices.WorkResults;
using Jalrinix.StandardWork.WorkDesign.Works;
using Microsoft.Extensions.Logging;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Uow;

namespace Jalrinix.StandardWork.Exec.WorkResults.Jobs;

public class WorkResultAfterSubmitJob : AsyncBackgroundJob<WorkResultAfterSubmitJobArgs>, ITransientDependency
{
    private readonly IWorkResultRepository _workResultRepository;
    private readonly IWorkRepository _workRepository;
    private readonly WorkResultAppService _workResultAppService;
    protected IDistributedEventBus DistributedEventBus { get; }
    public ICurrentTenant CurrentTenant { get; set; }
    public IObjectMapper ObjectMapper { get; set; }
    protected IUnitOfWorkManager UnitOfWorkManager { get; }

    public WorkResultAfterSubmitJob(WorkResultAppService workResultAppService,
        IDistributedEventBus distributedEventBus, IWorkResultRepository workResultRepository,
        IWorkRepository workRepository, IUnitOfWorkManager unitOfWorkManager)
    {
        DistributedEventBus = distributedEventBus;
        _workResultRepository = workResultRepository;
        _workRepository = workRepository;
        _workResultAppService = workResultAppService;

        UnitOfWorkManager = unitOfWorkManager;
    }

    public override async Task ExecuteAsync(WorkResultAfterSubmitJobArgs args)
    {
        using var uow = UnitOfWorkManager.Begin();
        using (CurrentTenant.Change(args.TenantId))
        {
            // A missing result or work only logs a warning; returning here disposes the unit of
            // work without completing it, so nothing is published.
            var workResult = await _workResultRepository.FindAsync(args.WorkResultId);
            if (workResult == null)
            {
                Logger.LogWarning($"WorkResultAfterSubmitJob:没有找到作业结果：{args.WorkResultId}");
                return;
            }

            var work = await _workRepository.FindAsync(workResult.WorkId);
            if (work == null)
            {
                Logger.LogWarning($"WorkResultAfterSubmitJob:没有找到作业：{workResult.WorkId}");
                return;
            }

            // Makes sure the Work navigation is loaded on the result before it is mapped.
            await _workResultRepository.EnsurePropertyLoadedAsync<WorkResult, Guid, Work>(workResult, x => x.Work);

            var storage = await _workResultAppService.MapWorkResultAsync(workResult);

            var eventData = ObjectMapper.Map<WorkResultDto, WorkResultEto>(storage);

            // The two flags defer the publish to unit-of-work completion and allow the outbox,
            // which is why CompleteAsync must still run below.
            await DistributedEventBus.PublishAsync(eventData, true, true);
        }
        await uow.CompleteAsync();
    }
}

/// <summary>
/// Only ids travel with the job, so the result is reloaded when the job runs; a null TenantId means
/// the host.
/// </summary>
public class WorkResultAfterSubmitJobArgs
{
    public Guid WorkResultId { get; set; }
    public Guid? TenantId { get; set; }
}
