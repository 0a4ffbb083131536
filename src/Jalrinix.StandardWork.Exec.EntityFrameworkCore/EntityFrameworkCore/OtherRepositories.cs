/*
 * EF Core repositories over ExecDbContext for the execution-side entities. The inspect result
 * repository sends all three of its queries through one private FilterAsync, which adds a
 * condition only for each filter argument that has a value. As a result, GetListAsync pages and
 * GetCountAsync counts the same set. The other repositories add lookups by work result, device,
 * auditor, ids or time window on top of the generic repository, or nothing beyond the constructor.
 */
using System.Linq.Dynamic.Core;
using Jalrinix.StandardWork.Exec.Device;
using Jalrinix.StandardWork.Exec.DeviceInspectResults;
using Jalrinix.StandardWork.Exec.InspectItem;
using Jalrinix.StandardWork.Exec.InspectResults;
using Jalrinix.StandardWork.Exec.WorkAudits;
using Jalrinix.StandardWork.Exec.WorkResultsEvent;
using Jalrinix.Utility.Date;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.StandardWork.Exec.EntityFrameworkCore;

public class EfCoreInspectResultRepository : EfCoreRepository<ExecDbContext, InspectResult, Guid>, IInspectResultRepository
{
    public EfCoreInspectResultRepository(IDbContextProvider<ExecDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }

    public async Task<List<InspectResult>> GetListAsync(Guid? workId, Guid? deviceId, Guid? inspectItemId, Guid? workResultIdentity, NoteType? noteType,
        string sorting, int maxResultCount, int skipCount)
    {
        // Sorting is a Dynamic LINQ string such as "WorkName asc"; null or whitespace falls back
        // to newest first. Paging follows the sort, so skipCount 20 with maxResultCount 10 returns
        // the 21st to 30th rows.
        return await (await FilterAsync(workId, deviceId, inspectItemId, workResultIdentity, noteType))
            .OrderBy(sorting.IsNullOrWhiteSpace() ? "CreationTime desc" : sorting).Skip(skipCount).Take(maxResultCount).ToListAsync();
    }

    public async Task<long> GetCountAsync(Guid? workId, Guid? deviceId, Guid? inspectItemId, Guid? workResultIdentity, NoteType? noteType)
    {
        // Uses the same filter with no sort or paging, so it gives the total behind GetListAsync
        // for the same arguments.
        return await (await FilterAsync(workId, deviceId, inspectItemId, workResultIdentity, noteType)).LongCountAsync();
    }

    public async Task<List<InspectResult>> FindListbyIdAsync(Guid? workResultIdentity, Guid? workId, Guid? deviceId, Guid? inspectItemId, NoteType noteType)
    {
        // The non-nullable noteType converts to a NoteType? that always has a value, so this query
        // is always limited to one note type. Results come newest first, without paging.
        return await (await FilterAsync(workId, deviceId, inspectItemId, workResultIdentity, noteType)).OrderByDescending(x => x.CreationTime).ToListAsync();
    }

    /// <summary>
    /// Each WhereIf adds its condition only when the argument has a value, and with every argument
    /// null no condition is added. For example, setting only deviceId gives DeviceId == deviceId
    /// and nothing else.
    /// </summary>
    private async Task<IQueryable<InspectResult>> FilterAsync(Guid? workId, Guid? deviceId, Guid? inspectItemId, Guid? workResultIdentity, NoteType? noteType)
    {
        return (await GetQueryableAsync())
            .WhereIf(workId.HasValue, x => x.WorkId == workId)
            .WhereIf(deviceId.HasValue, x => x.DeviceId == deviceId)
            .WhereIf(inspectItemId.HasValue, x => x.InspectItemId == inspectItemId)
            .WhereIf(workResultIdentity.HasValue, x => x.WorkResultIdentity == workResultIdentity)
            .WhereIf(noteType.HasValue, x => x.NoteType == noteType);
    }
}

/// <summary>
/// Only the generic repository methods; nothing is added.
/// </summary>
public class EfCoreInspectItemEventRepairNoteRepository : EfCoreRepository<ExecDbContext, InspectItemEventRepairNote, Guid>, IInspectItemEventRepairNoteRepository
{
    public EfCoreInspectItemEventRepairNoteRepository(IDbContextProvider<ExecDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }
}

public class EfCoreInspectItemResultRecordRepository : EfCoreRepository<ExecDbContext, InspectItemResultRecord, Guid>, IInspectItemResultRecordRepository
{
    public EfCoreInspectItemResultRecordRepository(IDbContextProvider<ExecDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }

    public async Task<InspectItemResultRecord> FindAsync(string inspectItemName, DateTime inspectTime)
    {
        // Both the name and the time must match exactly. No match gives null, and with several
        // matches no ordering decides which one is returned.
        return await (await GetQueryableAsync()).FirstOrDefaultAsync(x => x.InspectItemName == inspectItemName && x.InspectTime == inspectTime);
    }

    public async Task<List<InspectItemResultRecord>> GetListByNamesAsync(DateTime maxTime, DateTime minTime, List<string> names)
    {
        // maxTime comes before minTime in the parameters. The lower bound is minTime as given and
        // the upper bound is maxTime.ToEnd(). A null or empty names list drops the name filter;
        // otherwise only the listed names are kept. Results are oldest first.
        return await (await GetQueryableAsync())
            .Where(x => x.InspectTime >= minTime && x.InspectTime <= maxTime.ToEnd())
            .WhereIf(!names.IsNullOrEmpty(), x => names.Contains(x.InspectItemName))
            .OrderBy(x => x.InspectTime).ToListAsync();
    }
}

public class EfCoreDeviceInspectDetailRepository : EfCoreRepository<ExecDbContext, DeviceInspectDetail, Guid>, IDeviceInspectDetailRepository
{
    public EfCoreDeviceInspectDetailRepository(IDbContextProvider<ExecDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }
}

public class EfCoreWorkAuditRepository : EfCoreRepository<ExecDbContext, WorkAudit, Guid>, IWorkAuditRepository
{
    public EfCoreWorkAuditRepository(IDbContextProvider<ExecDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }

    public async Task<WorkAudit> GetbyAuditorAsync(Guid workResultId, Guid auditor)
    {
        // Returns null when the user has no audit for that work result.
        return await (await GetQueryableAsync()).FirstOrDefaultAsync(x => x.WorkResultId == workResultId && x.UserId == auditor);
    }

    public async Task<List<WorkAudit>> GetbyWorkResultAsync(Guid workResultId)
    {
        return await (await GetQueryableAsync()).Where(x => x.WorkResultId == workResultId).OrderBy(x => x.CreationTime).ToListAsync();
    }

    public async Task<List<WorkAudit>> GetListbyIds(Guid[] ids)
    {
        // An empty ids array matches no rows, because Contains over an empty list is false for
        // every row.
        return await (await GetQueryableAsync()).Where(x => ids.Contains(x.Id)).OrderBy(x => x.CreationTime).ToListAsync();
    }
}

public class EfCoreDeviceResultStatisticsRepository : EfCoreRepository<ExecDbContext, DeviceResultStatistics, Guid>, IDeviceResultStatisticsRepository
{
    public EfCoreDeviceResultStatisticsRepository(IDbContextProvider<ExecDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }

    public async Task<List<DeviceResultStatistics>> GetByWorkResultIdentityAsync(Guid workResultIdentity)
    {
        // No ordering is applied, so row order is left to the database.
        return await (await GetQueryableAsync()).Where(x => x.WorkResultIdentity == workResultIdentity).ToListAsync();
    }

    public async Task<List<DeviceResultStatistics>> GetListbyDeviceAsync(Guid deviceId)
    {
        return await (await GetQueryableAsync()).Where(x => x.DeviceId == deviceId).ToListAsync();
    }
}

public class EfCoreDeviceStatisticsRepository : EfCoreRepository<ExecDbContext, DeviceStatistics, Guid>, IDeviceStatisticsRepository
{
    public EfCoreDeviceStatisticsRepository(IDbContextProvider<ExecDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }

    public async Task<List<DeviceStatistics>> GetListAsync(Guid[] deviceIds)
    {
        // A null or empty deviceIds array drops the filter and returns every row, unlike
        // GetListbyIds above, where an empty array returns none.
        return await (await GetQueryableAsync()).WhereIf(!deviceIds.IsNullOrEmpty(), x => deviceIds.Contains(x.DeviceId)).ToListAsync();
    }
}

public class EfCoreWorkResultEventPushRecordRepository : EfCoreRepository<ExecDbContext, WorkResultEventPushRecord, Guid>, IWorkResultEventPushRecordRepository
{
    public EfCoreWorkResultEventPushRecordRepository(IDbContextProvider<ExecDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }
}
