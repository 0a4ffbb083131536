/*
 * Query contracts for work runs and their run-level statistics, with writable, read-only and
 * statistics repositories.
 */
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.StandardWork.Exec.WorkResults;

public interface IWorkResultRepository : IRepository<WorkResult, Guid>
{
    /// <summary>
    /// Takes the same filter set as GetPagedListAsync, so passing identical filters gives a total
    /// that matches the pages.
    /// </summary>
    Task<long> GetCountAsync(string buildingName = null, string companyName = null, DateTime? startXlargerThanStartTime = null,
        DateTime? startXlowerThanStartTime = null, DateTime? endXlargerThanEndTime = null, DateTime? endXlowerThanEndTime = null,
        Guid? workId = null, Guid? workRecordId = null, Guid? workTaskGroupId = null, bool? isErr = null, string impLevel = null,
        List<WorkflowStatus> statuses = null, Guid? userId = null, bool? isTiming = null, string filter = null, List<Guid> taskPlanIds = null);

    /// <summary>
    /// Sorting and paging sit between the time filters and the Guid filters, so positional
    /// arguments differ from GetCountAsync. The defaults return every match.
    /// </summary>
    Task<List<WorkResult>> GetPagedListAsync(string buildingName = null, string companyName = null, DateTime? startXlargerThanStartTime = null,
        DateTime? startXlowerThanStartTime = null, DateTime? endXlargerThanEndTime = null, DateTime? endXlowerThanEndTime = null,
        string sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0, Guid? workId = null, Guid? workRecordId = null,
        Guid? workTaskGroupId = null, bool? isErr = null, string impLevel = null, List<WorkflowStatus> statuses = null, Guid? userId = null,
        bool? isTiming = null, string filter = null, List<Guid> taskPlanIds = null);

    /// <summary>
    /// Looks a run up by WorkResultIdentity, a Guid distinct from the entity Id.
    /// </summary>
    Task<WorkResult> FindByIdentifier(Guid workResultIdentity);

    Task<WorkResult> FindByWorkId(Guid workId);

    Task<WorkResult> FindDetailAsync(Guid workResultIdentity);

    Task<List<WorkResult>> GetHistoryDataAsync(Guid workId, DateTime? start, DateTime? end);

    /// <summary>
    /// The boolean selects runs without statistics; maxResultCount caps the batch.
    /// </summary>
    Task<List<WorkResult>> GetListCompletedAsync(bool withoutStatistics, int maxResultCount);
}

public interface IWorkResultReadOnlyRepository
{
    Task<WorkResultWithDetails> GetWorkResultDetailsAsync(Guid workResultIdentity);

    /// <summary>
    /// GetResultsCountAsync takes the same filters, so both calls can share arguments.
    /// </summary>
    Task<List<WorkResultWithStatistic>> GetResultsAsync(string filter, DateTime? minCompleteTime = null, DateTime? maxCompleteTime = null,
        DateTime? minInspectTime = null, DateTime? maxInspectTime = null, Guid? workId = null, Guid? userId = null, List<Guid> deviceIds = null,
        bool? isAbnormal = null, string importanceLevel = null, WorkflowStatus? workflowStatus = null, Guid? inspectItemId = null,
        bool? exception = null, Guid? organizationUnitId = null, string organizationName = null, int maxResultCount = int.MaxValue, int skipCount = 0);

    Task<long> GetResultsCountAsync(string filter, DateTime? minCompleteTime = null, DateTime? maxCompleteTime = null,
        DateTime? minInspectTime = null, DateTime? maxInspectTime = null, Guid? workId = null, Guid? userId = null, List<Guid> deviceIds = null,
        bool? isAbnormal = null, string importanceLevel = null, WorkflowStatus? workflowStatus = null, Guid? inspectItemId = null,
        bool? exception = null, Guid? organizationUnitId = null, string organizationName = null);
}

public interface IWorkResultStatisticsRepository : IRepository<WorkResultStatistics, Guid>
{
    /// <summary>
    /// Takes the work run's entity Id, not its WorkResultIdentity, as StatisticHandlerManager
    /// passes entity.Id.
    /// </summary>
    Task<WorkResultStatistics> FindByResultIdAsync(Guid workResultId);
}
