/*
 * Data access for WorkResult and its statistics. EfCoreWorkResultRepository filters tracked work
 * results through a shared FilterAsync, and its device, task-group, abnormality and importance
 * criteria are correlated subqueries on the result tables, matched through WorkResultIdentity.
 * EfCoreWorkResultStatisticsRepository finds statistics by WorkResultId.
 * EfCoreWorkResultReadOnlyRepository builds the read models in two ways. The first is a full
 * detail graph loaded in several queries and stitched together in memory. The second is a
 * statistics-joined listing that only includes work results that already have a statistics row.
 */
using System.Linq.Dynamic.Core;
using Jalrinix.StandardWork.Exec.DeviceResults;
using Jalrinix.StandardWork.Exec.InspectResults;
using Jalrinix.StandardWork.Exec.Result;
using Jalrinix.StandardWork.Exec.WorkResults;
using Jalrinix.StandardWork.WorkDesign.TaskGroups;
using Jalrinix.Utility.Date;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.StandardWork.Exec.EntityFrameworkCore;

public class EfCoreWorkResultRepository : EfCoreRepository<ExecDbContext, WorkResult, Guid>, IWorkResultRepository
{
    public EfCoreWorkResultRepository(IDbContextProvider<ExecDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }

    /// <summary>
    /// Adds the Work include to ABP's details query; ExecUsers comes in anyway through the
    /// AutoInclude set in ExecDbContext.
    /// </summary>
    public override async Task<IQueryable<WorkResult>> WithDetailsAsync() => (await GetQueryableAsync()).Include(x => x.Work);

    /// <summary>
    /// Counts the same FilterAsync query that GetPagedListAsync pages, without the Include or
    /// sorting.
    /// </summary>
    public async Task<long> GetCountAsync(string buildingName = null, string companyName = null, DateTime? startXlargerThanStartTime = null,
        DateTime? startXlowerThanStartTime = null, DateTime? endXlargerThanEndTime = null, DateTime? endXlowerThanEndTime = null,
        Guid? workId = null, Guid? workRecordId = null, Guid? workTaskGroupId = null, bool? isErr = null, string impLevel = null,
        List<WorkflowStatus> statuses = null, Guid? userId = null, bool? isTiming = null, string filter = null, List<Guid> taskPlanIds = null)
    {
        return await (await FilterAsync(startXlargerThanStartTime, startXlowerThanStartTime, endXlargerThanEndTime, endXlowerThanEndTime, workId,
            workRecordId, workTaskGroupId, isErr, impLevel, statuses, userId, filter)).LongCountAsync();
    }

    public async Task<List<WorkResult>> GetPagedListAsync(string buildingName = null, string companyName = null, DateTime? startXlargerThanStartTime = null,
        DateTime? startXlowerThanStartTime = null, DateTime? endXlargerThanEndTime = null, DateTime? endXlowerThanEndTime = null,
        string sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0, Guid? workId = null, Guid? workRecordId = null,
        Guid? workTaskGroupId = null, bool? isErr = null, string impLevel = null, List<WorkflowStatus> statuses = null, Guid? userId = null,
        bool? isTiming = null, string filter = null, List<Guid> taskPlanIds = null)
    {
        var query = await FilterAsync(startXlargerThanStartTime, startXlowerThanStartTime, endXlargerThanEndTime, endXlowerThanEndTime, workId,
            workRecordId, workTaskGroupId, isErr, impLevel, statuses, userId, filter);
        // Work is included so each returned result carries its Work. A null or blank sorting falls
        // back to CreationTime descending; skipCount and maxResultCount then page the sorted rows.
        return await query.Include(x => x.Work).OrderBy(sorting.IsNullOrWhiteSpace() ? "CreationTime desc" : sorting)
            .Skip(skipCount).Take(maxResultCount).ToListAsync();
    }

    /// <summary>
    /// Each condition applies only when its argument is set. The start bounds test StartTime and
    /// the end bounds test EndTime, and all of them are inclusive.
    /// </summary>
    private async Task<IQueryable<WorkResult>> FilterAsync(DateTime? startXlargerThanStartTime, DateTime? startXlowerThanStartTime,
        DateTime? endXlargerThanEndTime, DateTime? endXlowerThanEndTime, Guid? workId, Guid? workRecordId, Guid? workTaskGroupId, bool? isErr,
        string impLevel, List<WorkflowStatus> statuses, Guid? userId, string filter)
    {
        // The context lets the predicates below query DeviceInspectResults, InspectItemResults and
        // the WorkTaskGroup set inside the same SQL statement.
        var dbContext = await GetDbContextAsync();
        // workTaskGroupId keeps work results with at least one device result whose DeviceId equals
        // that task group's DeviceId. isErr compares "has any Abnormal device result" with the
        // flag, so true keeps those with one and false keeps those with none. impLevel needs an
        // item result with exactly that ImportanceLevel. statuses becomes an IN over
        // WorkExecStatus. The filter text matches Code or Work.Title.
        return (await GetQueryableAsync())
            .WhereIf(startXlargerThanStartTime.HasValue, x => x.StartTime >= startXlargerThanStartTime)
            .WhereIf(startXlowerThanStartTime.HasValue, x => x.StartTime <= startXlowerThanStartTime)
            .WhereIf(endXlargerThanEndTime.HasValue, x => x.EndTime >= endXlargerThanEndTime)
            .WhereIf(endXlowerThanEndTime.HasValue, x => x.EndTime <= endXlowerThanEndTime)
            .WhereIf(workId.HasValue, x => x.WorkId == workId)
            .WhereIf(workRecordId.HasValue, x => x.WorkRecordId == workRecordId)
            .WhereIf(workTaskGroupId.HasValue, x => dbContext.DeviceInspectResults.Any(d => d.WorkResultIdentity == x.WorkResultIdentity
                && dbContext.Set<WorkTaskGroup>().Any(g => g.Id == workTaskGroupId && g.DeviceId == d.DeviceId)))
            .WhereIf(isErr.HasValue, x => dbContext.DeviceInspectResults.Any(d => d.WorkResultIdentity == x.WorkResultIdentity
                && d.ResultStatus == ResultStatus.Abnormal) == isErr)
            .WhereIf(!impLevel.IsNullOrWhiteSpace(), x => dbContext.InspectItemResults.Any(i => i.WorkResultIdentity == x.WorkResultIdentity
                && i.ImportanceLevel == impLevel))
            .WhereIf(!statuses.IsNullOrEmpty(), x => statuses.Contains(x.WorkExecStatus))
            .WhereIf(userId.HasValue, x => x.ExecUsers.Any(u => u.UserId == userId))
            .WhereIf(!filter.IsNullOrWhiteSpace(), x => x.Code.Contains(filter) || x.Work.Title.Contains(filter));
    }

    /// <summary>
    /// Goes through WithDetailsAsync, so Work is loaded; returns null when no work result has this
    /// identity.
    /// </summary>
    public async Task<WorkResult> FindByIdentifier(Guid workResultIdentity)
    {
        return await (await WithDetailsAsync()).FirstOrDefaultAsync(x => x.WorkResultIdentity == workResultIdentity);
    }

    public async Task<WorkResult> FindByWorkId(Guid workId)
    {
        // The most recently created work result for the work, or null.
        return await (await GetQueryableAsync()).Where(x => x.WorkId == workId).OrderByDescending(x => x.CreationTime).FirstOrDefaultAsync();
    }

    /// <summary>
    /// Same query as FindByIdentifier, including the Work navigation.
    /// </summary>
    public Task<WorkResult> FindDetailAsync(Guid workResultIdentity) => FindByIdentifier(workResultIdentity);

    /// <summary>
    /// Only completed results that have an EndTime, ordered oldest first by EndTime. start is cut
    /// to its date, so 10:30 on a day becomes 00:00 and results finished earlier that day still
    /// count. end passes through ToEnd before the comparison.
    /// </summary>
    public async Task<List<WorkResult>> GetHistoryDataAsync(Guid workId, DateTime? start, DateTime? end)
    {
        return await (await GetQueryableAsync())
            .Where(x => x.WorkId == workId && x.WorkExecStatus == WorkflowStatus.Complated && x.EndTime != null)
            .WhereIf(start.HasValue, x => x.EndTime >= start.Value.Date)
            .WhereIf(end.HasValue, x => x.EndTime <= end.Value.ToEnd())
            .OrderBy(x => x.EndTime).ToListAsync();
    }

    /// <summary>
    /// Completed results newest first, capped at maxResultCount. With withoutStatistics true, a
    /// result is kept only when no WorkResultStatistics row has WorkResultId equal to its Id.
    /// </summary>
    public async Task<List<WorkResult>> GetListCompletedAsync(bool withoutStatistics, int maxResultCount)
    {
        var dbContext = await GetDbContextAsync();
        return await (await GetQueryableAsync())
            .Where(x => x.WorkExecStatus == WorkflowStatus.Complated)
            .WhereIf(withoutStatistics, x => !dbContext.WorkResultStatistics.Any(s => s.WorkResultId == x.Id))
            .OrderByDescending(x => x.CreationTime).Take(maxResultCount).ToListAsync();
    }
}

public class EfCoreWorkResultStatisticsRepository : EfCoreRepository<ExecDbContext, WorkResultStatistics, Guid>, IWorkResultStatisticsRepository
{
    public EfCoreWorkResultStatisticsRepository(IDbContextProvider<ExecDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }

    /// <summary>
    /// Looks up by WorkResult.Id, not WorkResultIdentity, and returns null when none exists. No
    /// order is applied if several rows share the id.
    /// </summary>
    public async Task<WorkResultStatistics> FindByResultIdAsync(Guid workResultId)
    {
        return await (await GetQueryableAsync()).FirstOrDefaultAsync(x => x.WorkResultId == workResultId);
    }
}

/// <summary>
/// Queries the context directly rather than through a repository base class, and unlike the result
/// read-only repositories it does not call AsNoTracking.
/// </summary>
public class EfCoreWorkResultReadOnlyRepository : IWorkResultReadOnlyRepository, ITransientDependency
{
    private readonly IDbContextProvider<ExecDbContext> _dbContextProvider;

    public EfCoreWorkResultReadOnlyRepository(IDbContextProvider<ExecDbContext> dbContextProvider)
    {
        _dbContextProvider = dbContextProvider;
    }

    /// <summary>
    /// Returns null when no work result has this identity. Otherwise it loads the device results,
    /// the item results ordered by InspectTime and the device statistics in separate queries, then
    /// groups them in memory.
    /// </summary>
    public async Task<WorkResultWithDetails> GetWorkResultDetailsAsync(Guid workResultIdentity)
    {
        var dbContext = await _dbContextProvider.GetDbContextAsync();
        var result = await dbContext.WorkResults.Include(x => x.Work).FirstOrDefaultAsync(x => x.WorkResultIdentity == workResultIdentity);
        if (result == null)
        {
            return null;
        }

        var deviceResults = await dbContext.DeviceInspectResults.Where(x => x.WorkResultIdentity == workResultIdentity).ToListAsync();
        var items = await dbContext.InspectItemResults.Where(x => x.WorkResultIdentity == workResultIdentity).OrderBy(x => x.InspectTime).ToListAsync();
        var statistics = await dbContext.DeviceResultStatistics.Where(x => x.WorkResultIdentity == workResultIdentity).ToListAsync();
        // Each device entry gets the first statistics row whose DeviceResultId equals its Id, or
        // null, plus the items with the same DeviceId in InspectTime order. Items are matched on
        // DeviceId alone, so two device results with the same DeviceId receive the same items.
        // Statistics is null when the work result has no statistics row.
        return new WorkResultWithDetails
        {
            Result = result,
            Statistics = await dbContext.WorkResultStatistics.FirstOrDefaultAsync(x => x.WorkResultId == result.Id),
            Notes = await dbContext.InspectResults.Where(x => x.WorkResultIdentity == workResultIdentity).OrderBy(x => x.CreationTime).ToListAsync(),
            DeviceResults = deviceResults.Select(d => new DeviceResultWithDetails
            {
                Result = d,
                Statistics = statistics.FirstOrDefault(s => s.DeviceResultId == d.Id),
                InspectItemResults = items.Where(i => i.DeviceId == d.DeviceId).ToList()
            }).ToList()
        };
    }

    public async Task<List<WorkResultWithStatistic>> GetResultsAsync(string filter, DateTime? minCompleteTime = null, DateTime? maxCompleteTime = null,
        DateTime? minInspectTime = null, DateTime? maxInspectTime = null, Guid? workId = null, Guid? userId = null, List<Guid> deviceIds = null,
        bool? isAbnormal = null, string importanceLevel = null, WorkflowStatus? workflowStatus = null, Guid? inspectItemId = null,
        bool? exception = null, Guid? organizationUnitId = null, string organizationName = null, int maxResultCount = int.MaxValue, int skipCount = 0)
    {
        // Newest first by the work result's CreationTime, then paged. Example: skipCount 10 with
        // maxResultCount 10 gives rows 11 to 20.
        return await (await QueryAsync(filter, minCompleteTime, maxCompleteTime, minInspectTime, maxInspectTime, workId, userId, deviceIds, isAbnormal,
                importanceLevel, workflowStatus, inspectItemId, exception, organizationUnitId))
            .OrderByDescending(x => x.Result.CreationTime).Skip(skipCount).Take(maxResultCount).ToListAsync();
    }

    public async Task<long> GetResultsCountAsync(string filter, DateTime? minCompleteTime = null, DateTime? maxCompleteTime = null,
        DateTime? minInspectTime = null, DateTime? maxInspectTime = null, Guid? workId = null, Guid? userId = null, List<Guid> deviceIds = null,
        bool? isAbnormal = null, string importanceLevel = null, WorkflowStatus? workflowStatus = null, Guid? inspectItemId = null,
        bool? exception = null, Guid? organizationUnitId = null, string organizationName = null)
    {
        // Counts the same joined query, so results without a statistics row are not counted.
        return await (await QueryAsync(filter, minCompleteTime, maxCompleteTime, minInspectTime, maxInspectTime, workId, userId, deviceIds, isAbnormal,
            importanceLevel, workflowStatus, inspectItemId, exception, organizationUnitId)).LongCountAsync();
    }

    /// <summary>
    /// Builds one deferred query in three steps: it filters the work results, filters the
    /// statistics, then inner-joins them on Id = WorkResultId.
    /// </summary>
    private async Task<IQueryable<WorkResultWithStatistic>> QueryAsync(string filter, DateTime? minCompleteTime, DateTime? maxCompleteTime,
        DateTime? minInspectTime, DateTime? maxInspectTime, Guid? workId, Guid? userId, List<Guid> deviceIds, bool? isAbnormal, string importanceLevel,
        WorkflowStatus? workflowStatus, Guid? inspectItemId, bool? exception, Guid? organizationUnitId)
    {
        var dbContext = await _dbContextProvider.GetDbContextAsync();
        // The time bounds are inclusive. minCompleteTime and maxCompleteTime test EndTime, and the
        // inspect-time bounds test StartTime. deviceIds, importanceLevel and inspectItemId each
        // require at least one matching device or item result with the same WorkResultIdentity.
        var results = dbContext.WorkResults.Include(x => x.Work)
            .WhereIf(!filter.IsNullOrWhiteSpace(), x => x.Code.Contains(filter) || x.Work.Title.Contains(filter))
            .WhereIf(minCompleteTime.HasValue, x => x.EndTime >= minCompleteTime)
            .WhereIf(maxCompleteTime.HasValue, x => x.EndTime <= maxCompleteTime)
            .WhereIf(minInspectTime.HasValue, x => x.StartTime >= minInspectTime)
            .WhereIf(maxInspectTime.HasValue, x => x.StartTime <= maxInspectTime)
            .WhereIf(workId.HasValue, x => x.WorkId == workId)
            .WhereIf(userId.HasValue, x => x.ExecUsers.Any(u => u.UserId == userId))
            .WhereIf(!deviceIds.IsNullOrEmpty(), x => dbContext.DeviceInspectResults.Any(d => d.WorkResultIdentity == x.WorkResultIdentity
                && deviceIds.Contains(d.DeviceId)))
            .WhereIf(!importanceLevel.IsNullOrWhiteSpace(), x => dbContext.InspectItemResults.Any(i => i.WorkResultIdentity == x.WorkResultIdentity
                && i.ImportanceLevel == importanceLevel))
            .WhereIf(workflowStatus.HasValue, x => x.WorkExecStatus == workflowStatus)
            .WhereIf(inspectItemId.HasValue, x => dbContext.InspectItemResults.Any(i => i.WorkResultIdentity == x.WorkResultIdentity
                && i.InspectItemId == inspectItemId))
            .WhereIf(organizationUnitId.HasValue, x => x.Work.OrganizationUnitId == organizationUnitId);
        // Since > binds tighter than ==, each test reads (count > 0) == flag. isAbnormal true
        // keeps statistics with at least one exceptional inspect item, and false keeps those with
        // zero. exception does the same with ExceptionalDeviceCount.
        var statistics = dbContext.WorkResultStatistics
            .WhereIf(isAbnormal.HasValue, x => x.ExceptionalInspectItemCount > 0 == isAbnormal)
            .WhereIf(exception.HasValue, x => x.ExceptionalDeviceCount > 0 == exception);
        // This is an inner join, so a work result without statistics is dropped. If several
        // statistics rows share a WorkResultId, the work result appears once for each of them.
        return results.Join(statistics, r => r.Id, s => s.WorkResultId, (r, s) => new WorkResultWithStatistic { Result = r, Statistics = s });
    }
}
