/*
 * Publishes a distributed event for each abnormal inspect item result of one work result.
 * ExecuteAsync switches to the tenant in args, loads every item result for
 * args.WorkResultIdentity, and keeps those whose IsAbnormal() is true. For each kept item it
 * fetches the device and publishes a WorkResultInspectItemEto copied from the item, plus the
 * device code and name. If no item is abnormal, nothing is published.
 */
using Jalrinix.StandardWork.Exec.Result;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.StandardWork.Exec.WorkResultsEvent;

public class WorkResultEventBackgroundJob : AsyncBackgroundJob<WorkResultEventBackgroundJobArgs>, ITransientDependency
{
    private readonly IInspectItemResultRepository _inspectItemResultRepository;
    private readonly IDeviceProvider _deviceProvider;
    private readonly IDistributedEventBus _distributedEventBus;
    public ICurrentTenant CurrentTenant { get; set; }

    public WorkResultEventBackgroundJob(IInspectItemResultRepository inspectItemResultRepository, IDeviceProvider deviceProvider,
        IDistributedEventBus distributedEventBus)
    {
        _inspectItemResultRepository = inspectItemResultRepository;
        _deviceProvider = deviceProvider;
        _distributedEventBus = distributedEventBus;
    }

    public override async Task ExecuteAsync(WorkResultEventBackgroundJobArgs args)
    {
        using (CurrentTenant.Change(args.TenantId))
        {
            var items = await _inspectItemResultRepository.GetListByResultAsync(args.WorkResultIdentity);
            foreach (var item in items.Where(x => x.IsAbnormal()))
            {
                // One device lookup per abnormal item, even when several items share a device; a
                // missing device leaves DeviceCode and DeviceName null through the ?. access.
                var device = await _deviceProvider.GetAsync(item.DeviceId);
                await _distributedEventBus.PublishAsync(new WorkResultInspectItemEto
                {
                    WorkResultIdentity = item.WorkResultIdentity,
                    WorkId = item.WorkId,
                    DeviceId = item.DeviceId,
                    DeviceCode = device?.DeviceCode,
                    DeviceName = device?.DeviceName,
                    InspectItemId = item.InspectItemId,
                    InspectItemName = item.InspectItemName,
                    Result = item.Result,
                    ImportanceLevel = item.ImportanceLevel,
                    InspectTime = item.InspectTime,
                    TenantId = item.TenantId
                });
            }
        }
    }
}
