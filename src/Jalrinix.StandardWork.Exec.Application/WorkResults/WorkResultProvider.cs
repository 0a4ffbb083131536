/*
 * Loads a work result by its Id or by its identifier and builds a WorkResultDto from it. Both
 * lookups share one mapping step. That step picks the work's current detail and copies device
 * counts from the stored statistics when they exist. It then derives inspect-item counts by
 * comparing the work's task count with the recorded inspect item results, leaving out duty
 * results. A result that maps to null returns null before any further lookups run.
 */
using Jalrinix.StandardWork.Exec.InspectItem;
using Jalrinix.StandardWork.Exec.InspectResults;
using Jalrinix.StandardWork.Exec.Result;
using Jalrinix.StandardWork.Exec.WorkAudits;
using Jalrinix.StandardWork.WorkDesign.Works;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.StandardWork.Exec.WorkResults;

public class WorkResultProvider : ExecAppService, IWorkResultProvider, ITransientDependency
{
    private readonly IWorkResultRepository _workResultRepository;
    private readonly IWorkResultStatisticsRepository _workResultStatisticsRepository;
    private readonly IWorkAuditRepository _workAuditRepository;
    private readonly IWorkRepository _workRepository;
    private readonly IInspectItemResultRepository _inspectItemResultRepository;


    public WorkResultProvider(IWorkResultRepository workResultRepository, IWorkResultStatisticsRepository workResultStatisticsRepository, IWorkAuditRepository workAuditRepository, IWorkRepository workRepository, IInspectItemResultRepository inspectItemResultRepository)
    {
        _workResultRepository = workResultRepository;
        _workResultStatisticsRepository = workResultStatisticsRepository;
        _workAuditRepository = workAuditRepository;
        _workRepository = workRepository;
        _inspectItemResultRepository = inspectItemResultRepository;
    }

    public async Task<WorkResultDto> GetAsync(Guid id)
    {
        var model = await _workResultRepository.FindAsync(id);
        return await MapWorkResultAsync(model);
    }

    public async Task<WorkResultDto> GetByResultIdentifierAsync(Guid id)
    {
        var model = await _workResultRepository.FindByIdentifier(id);
        return await MapWorkResultAsync(model);
    }

    public async Task<WorkResultDto> MapWorkResultAsync(WorkResult result)
    {
        var dto = ObjectMapper.Map<WorkResult, WorkResultDto>(result);
        // This return must stay ahead of the statistics lookup, which reads result.Id.
        if (dto == null) return null;

        if (dto.Work != null)
        {
            // Picks the in-use detail with the highest version, so details at versions 2 and 5
            // give 5; Current is null when no detail is in use.
            dto.Work.Current = dto.Work.Details.Where(x => x.State == WorkDetailState.Usering)
                .OrderByDescending(x => x.VersionNumber).FirstOrDefault();
        }
        var statistics = await _workResultStatisticsRepository.FindByResultIdAsync(result.Id);
        if (statistics != null)
        {
            dto.DeviceCount = statistics.DeviceCount;
            // Normal devices are those neither exceptional nor missing, for example 20 - 3 - 2 =
            // 15.
            dto.NormalDevice = dto.DeviceCount - statistics.ExceptionalDeviceCount - statistics.MissDeviceCount;
            dto.AbnormalDevice = statistics.ExceptionalDeviceCount;
            dto.MissDevice = statistics.MissDeviceCount;
            dto.ImgCount = statistics.ImgCount;
            dto.NoteCount = statistics.NoteCount;
            dto.Statistics = ObjectMapper.Map<WorkResultStatistics, WorkResultStatisticsDto>(statistics);
        }
        //下面统计巡检项数量的，业务有值班作业已弃用
        var totalTaskCount = await _workRepository.GetTaskCountAsync(dto.WorkId);
        // The query is keyed by the work's id and the result's WorkResultIdentity, and
        // int.MaxValue is passed as a size argument.
        var inspectItemResults = await _inspectItemResultRepository.GetListAsync(result.WorkId, null, result.WorkResultIdentity, null, "InspectTime", "", int.MaxValue, 0);
        // Duty results are left out of totalCount, so they never count as recorded, missing or
        // normal.
        var totalCount = inspectItemResults.Count(x => x.ResultType != InspectItemResultType.Duty);
        // ItemCount is the work's task count, not the number of recorded results.
        dto.ItemCount = totalTaskCount;
        dto.AbnormalItem = inspectItemResults.Where(x => x.ResultType != InspectItemResultType.Duty).Count(x => x.IsAbnormal());
        // Missing items are tasks without a non-duty result, for example 10 tasks with 7 results
        // give 3.
        dto.MissItem = totalTaskCount - totalCount;
        // Normal is recorded minus abnormal, for example 7 - 2 = 5.
        dto.NormalItem = totalCount - dto.AbnormalItem;
        // Unlike the counts above, items waiting for check include duty results because no
        // ResultType filter is applied.
        dto.CheckItem = inspectItemResults.Count(x => x.Check == CheckStatus.WaitCheck);
        return dto;
    }
}
