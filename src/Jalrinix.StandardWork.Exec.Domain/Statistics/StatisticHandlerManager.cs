/*
 * Recomputes the statistics for one finished work run and for each device in it. The run is
 * reloaded by Id, and its task groups, device results, non-empty item results and notes are
 * fetched. For each device result a per-run statistics row is found or inserted and refilled. The
 * run-level row is then filled and saved with autoSave, and each device's running totals are
 * rebuilt from all of its per-run rows.
 */
using Jalrinix.StandardWork.Exec.Device;
using Jalrinix.StandardWork.Exec.DeviceResults;
using Jalrinix.StandardWork.Exec.InspectResults;
using Jalrinix.StandardWork.Exec.Result;
using Jalrinix.StandardWork.Exec.WorkResults;
using Jalrinix.StandardWork.WorkDesign.TaskGroups;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;

namespace Jalrinix.StandardWork.Exec.Statistics;

public interface IStatisticHandlerManager
{
    Task StatisticAsync(WorkResultSto workResult);
}

public class WorkResultStatisticBackgroundJobArgs
{
    /// <summary>
    /// A snapshot of the run to process; Affirm starts false and this class never sets it.
    /// </summary>
    public WorkResultSto WorkResult { get; set; }
    public bool Affirm { get; set; }

    public WorkResultStatisticBackgroundJobArgs(WorkResultSto workResult)
    {
        WorkResult = workResult;
    }
}

public class StatisticHandlerManager : IStatisticHandlerManager, ITransientDependency
{
    private readonly IWorkResultRepository _workResultRepository;
    private readonly IWorkResultStatisticsRepository _workResultStatisticsRepository;
    private readonly IDeviceInspectResultRepository _deviceInspectResultRepository;
    private readonly IInspectItemResultRepository _inspectItemResultRepository;
    private readonly IInspectResultRepository _inspectResultRepository;
    private readonly IDeviceResultStatisticsRepository _deviceResultStatisticsRepository;
    private readonly IDeviceStatisticsRepository _deviceStatisticsRepository;
    private readonly IWorkTaskGroupRepository _workTaskGroupRepository;
    private readonly IGuidGenerator _guidGenerator;

    public StatisticHandlerManager(IWorkResultRepository workResultRepository, IWorkResultStatisticsRepository workResultStatisticsRepository,
        IDeviceInspectResultRepository deviceInspectResultRepository, IInspectItemResultRepository inspectItemResultRepository,
        IInspectResultRepository inspectResultRepository, IDeviceResultStatisticsRepository deviceResultStatisticsRepository,
        IDeviceStatisticsRepository deviceStatisticsRepository, IWorkTaskGroupRepository workTaskGroupRepository, IGuidGenerator guidGenerator)
    {
        _workResultRepository = workResultRepository;
        _workResultStatisticsRepository = workResultStatisticsRepository;
        _deviceInspectResultRepository = deviceInspectResultRepository;
        _inspectItemResultRepository = inspectItemResultRepository;
        _inspectResultRepository = inspectResultRepository;
        _deviceResultStatisticsRepository = deviceResultStatisticsRepository;
        _deviceStatisticsRepository = deviceStatisticsRepository;
        _workTaskGroupRepository = workTaskGroupRepository;
        _guidGenerator = guidGenerator;
    }

    /// <summary>
    /// Only workResult.Id is read; every other value comes from the reloaded entity, so a stale
    /// snapshot does not change the figures.
    /// </summary>
    public async Task StatisticAsync(WorkResultSto workResult)
    {
        var entity = await _workResultRepository.GetAsync(workResult.Id);
        // The version sits in an extra property; if it is absent, null is passed on to the task
        // group query.
        var version = entity.GetProperty("WorkVersion")?.ToString();
        var taskGroups = await _workTaskGroupRepository.GetListAsync(entity.WorkId, version, int.MaxValue, 0);
        var deviceResults = await _deviceInspectResultRepository.GetListByResultAsync(entity.WorkResultIdentity);
        var items = (await _inspectItemResultRepository.GetListByResultAsync(entity.WorkResultIdentity))
            .Where(x => x.ResultType != InspectItemResultType.Empty).ToList();
        // Loads this run's notes by passing only its identity, with int.MaxValue and 0 as the last
        // two arguments so that no paging limits the list.
        var notes = await _inspectResultRepository.GetListAsync(null, null, null, entity.WorkResultIdentity, null, null, int.MaxValue, 0);

        var deviceStatistics = await _deviceResultStatisticsRepository.GetByWorkResultIdentityAsync(entity.WorkResultIdentity);
        foreach (var deviceResult in deviceResults)
        {
            // Matches by device result Id; a device result with no row gets a new one, inserted
            // before its counts are set.
            var statistics = deviceStatistics.FirstOrDefault(x => x.DeviceResultId == deviceResult.Id);
            if (statistics == null)
            {
                statistics = new DeviceResultStatistics(_guidGenerator.Create(), deviceResult.Id, deviceResult.DeviceId, entity.WorkResultIdentity, entity.TenantId);
                await _deviceResultStatisticsRepository.InsertAsync(statistics);
            }

            var deviceItems = items.Where(x => x.DeviceId == deviceResult.DeviceId).ToList();
            var deviceNotes = notes.Where(x => x.DeviceId == deviceResult.DeviceId).ToList();
            statistics.InspectItemCount = deviceItems.Count;
            statistics.ExceptionInspectItemCount = deviceItems.Count(x => x.IsAbnormal());
            statistics.NoteCount = deviceNotes.Count;
            // Image count is the total of file tokens over the device's notes, e.g. notes with 2
            // and 3 tokens give 5.
            statistics.ImgCount = deviceNotes.Sum(x => x.FileTokens.Count);
        }

        var workStatistics = await _workResultStatisticsRepository.FindByResultIdAsync(entity.Id);
        if (workStatistics == null)
        {
            workStatistics = new WorkResultStatistics(_guidGenerator.Create(), entity.Id, entity.WorkResultIdentity, entity.TenantId);
            await _workResultStatisticsRepository.InsertAsync(workStatistics);
        }

        // DeviceCount is the number of planned task groups, not the number of device results
        // returned.
        workStatistics.DeviceCount = taskGroups.Count;
        workStatistics.ExceptionalDeviceCount = deviceResults.Count(x => x.ResultStatus == ResultStatus.Abnormal);
        // Misses are results marked Miss plus planned groups whose device has no result at all;
        // e.g. 5 groups, 4 results of which 1 is Miss, and one device with no result gives 1 + 1 =
        // 2.
        workStatistics.MissDeviceCount = deviceResults.Count(x => x.ResultStatus == ResultStatus.Miss)
                                         + taskGroups.Count(g => deviceResults.All(x => x.DeviceId != g.DeviceId));
        workStatistics.InspectItemCount = items.Count;
        workStatistics.ExceptionalInspectItemCount = items.Count(x => x.IsAbnormal());
        workStatistics.NoteCount = notes.Count;
        workStatistics.ImgCount = notes.Sum(x => x.FileTokens.Count);
        // Without an EndTime the difference is zero, so duration is 0; a start of 08:00 and an end
        // of 09:30 give 1.5 hours.
        workStatistics.Duration = ((entity.EndTime ?? entity.StartTime) - entity.StartTime).TotalHours;
        await _workResultStatisticsRepository.UpdateAsync(workStatistics, autoSave: true);

        // Distinct keeps a device that appears in several results from being totalled twice.
        foreach (var deviceId in deviceResults.Select(x => x.DeviceId).Distinct())
        {
            var all = await _deviceResultStatisticsRepository.GetListbyDeviceAsync(deviceId);
            var total = (await _deviceStatisticsRepository.GetListAsync(new[] { deviceId })).FirstOrDefault();
            if (total == null)
            {
                total = new DeviceStatistics(_guidGenerator.Create(), deviceId, entity.TenantId);
                await _deviceStatisticsRepository.InsertAsync(total);
            }

            // InspectCount equals the number of per-run statistics rows for the device, and the
            // other totals are sums over those rows.
            total.InspectCount = all.Count;
            total.InspectItemCount = all.Sum(x => x.InspectItemCount);
            total.ExceptionInspectItemCount = all.Sum(x => x.ExceptionInspectItemCount);
            total.NoteCount = all.Sum(x => x.NoteCount);
            total.ImgCount = all.Sum(x => x.ImgCount);
        }
    }
}
