/*
 * EF Core repositories for per-device inspection results and per-item results, plus two read-only
 * variants that query without tracking. Each tracked repository builds its query in a private
 * FilterAsync that adds a condition only for the arguments that are set. List methods then add a
 * dynamic sort through System.Linq.Dynamic.Core, which defaults to CreationTime descending, and
 * Skip/Take paging; count methods count the same filtered query. All queries run against the
 * ExecDbContext that ABP's IDbContextProvider supplies for the current unit of work.
 */
using System.Linq.Dynamic.Core;
using Jalrinix.StandardWork.Exec.DeviceResults;
using Jalrinix.StandardWork.Exec.Result;
using Jalrinix.Utility.Date;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.StandardWork.Exec.EntityFrameworkCore;

public class EfCoreDeviceInspectResultRepository : EfCoreRepository<ExecDbContext, DeviceInspectResult, Guid>, IDeviceInspectResultRepository
{
    public EfCoreDeviceInspectResultRepository(IDbContextProvider<ExecDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }

    /// <summary>
    /// Uses the same FilterAsync as GetListAsync, so a page and its total agree when both get the
    /// same arguments; sorting and paging do not affect the count.
    /// </summary>
    public async Task<long> GetCountAsync(string filter = null, Guid? workResultIdentity = null, Guid? workId = null, Guid? deviceId = null,
        Guid? userId = null, int? status = null, ResultStatus? resultStatus = null, DateTime? inspectTimeMin = null, DateTime? inspectTimeMax = null)
    {
        return await (await FilterAsync(filter, workResultIdentity, workId, deviceId, userId, status, resultStatus, inspectTimeMin, inspectTimeMax))
            .LongCountAsync();
    }

    /// <summary>
    /// sorting is a dynamic LINQ string such as "CompletedTime asc", and null or blank falls back
    /// to CreationTime descending. With the defaults, skip 0 and take int.MaxValue, every match is
    /// returned. Example: skipCount 20 with maxResultCount 10 gives rows 21 to 30 of the sorted
    /// set.
    /// </summary>
    public async Task<List<DeviceInspectResult>> GetListAsync(string filter = null, Guid? workResultIdentity = null, Guid? workId = null,
        Guid? deviceId = null, Guid? userId = null, int? status = null, ResultStatus? resultStatus = null, DateTime? inspectTimeMin = null,
        DateTime? inspectTimeMax = null, string sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0)
    {
        return await (await FilterAsync(filter, workResultIdentity, workId, deviceId, userId, status, resultStatus, inspectTimeMin, inspectTimeMax))
            .OrderBy(sorting.IsNullOrWhiteSpace() ? "CreationTime desc" : sorting).Skip(skipCount).Take(maxResultCount).ToListAsync();
    }

    /// <summary>
    /// When all arguments are null or blank, the whole table is returned. The filter text matches
    /// DeviceName or StatusName as a substring, and the inspect-time bounds test CompletedTime and
    /// include both ends.
    /// </summary>
    private async Task<IQueryable<DeviceInspectResult>> FilterAsync(string filter, Guid? workResultIdentity, Guid? workId, Guid? deviceId,
        Guid? userId, int? status, ResultStatus? resultStatus, DateTime? inspectTimeMin, DateTime? inspectTimeMax)
    {
        // The context is needed so the userId predicate can reach WorkResults; EF Core turns that
        // Any into a correlated subquery that keeps device results whose work result, matched on
        // WorkResultIdentity, lists the user among ExecUsers.
        var dbContext = await GetDbContextAsync();
        return (await GetQueryableAsync())
            .WhereIf(!filter.IsNullOrWhiteSpace(), x => x.DeviceName.Contains(filter) || x.StatusName.Contains(filter))
            .WhereIf(workResultIdentity.HasValue, x => x.WorkResultIdentity == workResultIdentity)
            .WhereIf(workId.HasValue, x => x.WorkId == workId)
            .WhereIf(deviceId.HasValue, x => x.DeviceId == deviceId)
            .WhereIf(userId.HasValue, x => dbContext.WorkResults.Any(w => w.WorkResultIdentity == x.WorkResultIdentity
                && w.ExecUsers.Any(u => u.UserId == userId)))
            .WhereIf(status.HasValue, x => x.Status == status)
            .WhereIf(resultStatus.HasValue, x => x.ResultStatus == resultStatus)
            .WhereIf(inspectTimeMin.HasValue, x => x.CompletedTime >= inspectTimeMin)
            .WhereIf(inspectTimeMax.HasValue, x => x.CompletedTime <= inspectTimeMax);
    }

    /// <summary>
    /// Every device result of one work result, in no defined order.
    /// </summary>
    public async Task<List<DeviceInspectResult>> GetListByResultAsync(Guid workResultIdentity)
    {
        return await (await GetQueryableAsync()).Where(x => x.WorkResultIdentity == workResultIdentity).ToListAsync();
    }

    /// <summary>
    /// Newest first by CompletedTime. Each bound is inclusive and optional, so null start and end
    /// return the device's full history.
    /// </summary>
    public async Task<List<DeviceInspectResult>> DeviceHistoryDataAsync(Guid deviceId, DateTime? start, DateTime? end)
    {
        return await (await GetQueryableAsync()).Where(x => x.DeviceId == deviceId)
            .WhereIf(start.HasValue, x => x.CompletedTime >= start)
            .WhereIf(end.HasValue, x => x.CompletedTime <= end)
            .OrderByDescending(x => x.CompletedTime).ToListAsync();
    }

    /// <summary>
    /// The device result with the latest CompletedTime, or null when the device has none.
    /// </summary>
    public async Task<DeviceInspectResult> FindLastAsync(Guid deviceId)
    {
        return await (await GetQueryableAsync()).Where(x => x.DeviceId == deviceId).OrderByDescending(x => x.CompletedTime).FirstOrDefaultAsync();
    }
}

public class EfCoreInspectItemResultRepository : EfCoreRepository<ExecDbContext, InspectItemResult, Guid>, IInspectItemResultRepository
{
    public EfCoreInspectItemResultRepository(IDbContextProvider<ExecDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }

    /// <summary>
    /// The inspectItemId condition is added here after FilterAsync; GetCountAsync takes no such
    /// argument. With no sorting given, results come newest first by CreationTime.
    /// </summary>
    public async Task<List<InspectItemResult>> GetListAsync(Guid? workId = null, Guid? deviceId = null, Guid? WorkResultIdentity = null,
        Guid? inspectItemId = null, string sorting = null, string filter = null, int maxResultCount = int.MaxValue, int skipCount = 0)
    {
        return await (await FilterAsync(workId, deviceId, WorkResultIdentity, filter))
            .WhereIf(inspectItemId.HasValue, x => x.InspectItemId == inspectItemId)
            .OrderBy(sorting.IsNullOrWhiteSpace() ? "CreationTime desc" : sorting).Skip(skipCount).Take(maxResultCount).ToListAsync();
    }

    public async Task<long> GetCountAsync(Guid? workId = null, Guid? deviceId = null, Guid? workResultIdentity = null, string filter = null)
    {
        return await (await FilterAsync(workId, deviceId, workResultIdentity, filter)).LongCountAsync();
    }

    /// <summary>
    /// The filter text matches InspectItemName or Result as a substring; the id criteria apply only
    /// when given.
    /// </summary>
    private async Task<IQueryable<InspectItemResult>> FilterAsync(Guid? workId, Guid? deviceId, Guid? workResultIdentity, string filter)
    {
        return (await GetQueryableAsync())
            .WhereIf(workId.HasValue, x => x.WorkId == workId)
            .WhereIf(deviceId.HasValue, x => x.DeviceId == deviceId)
            .WhereIf(workResultIdentity.HasValue, x => x.WorkResultIdentity == workResultIdentity)
            .WhereIf(!filter.IsNullOrWhiteSpace(), x => x.InspectItemName.Contains(filter) || x.Result.Contains(filter));
    }

    public async Task<List<InspectItemResult>> GetListByResultAsync(Guid workResultIdentity)
    {
        return await (await GetQueryableAsync()).Where(x => x.WorkResultIdentity == workResultIdentity).ToListAsync();
    }

    /// <summary>
    /// Returns null when no row matches both ids. No order is applied, so if several rows match,
    /// which one comes back is not defined.
    /// </summary>
    public async Task<InspectItemResult> FindAsync(Guid inspectItemId, Guid workResultIdentity)
    {
        return await (await GetQueryableAsync()).FirstOrDefaultAsync(x => x.InspectItemId == inspectItemId && x.WorkResultIdentity == workResultIdentity);
    }

    /// <summary>
    /// Passes null filter text, so only the ids apply, and workId and deviceId narrow the rows
    /// further when set.
    /// </summary>
    public async Task<List<InspectItemResult>> GetListbyIdentityAsync(Guid workResultIdentity, Guid? workId = null, Guid? deviceId = null)
    {
        return await (await FilterAsync(workId, deviceId, workResultIdentity, null)).ToListAsync();
    }

    /// <summary>
    /// Newest first by InspectTime, with inclusive optional bounds on InspectTime.
    /// </summary>
    public async Task<List<InspectItemResult>> GetListbyDeviceAsync(Guid deviceId, DateTime? start, DateTime? end)
    {
        return await (await GetQueryableAsync()).Where(x => x.DeviceId == deviceId)
            .WhereIf(start.HasValue, x => x.InspectTime >= start)
            .WhereIf(end.HasValue, x => x.InspectTime <= end)
            .OrderByDescending(x => x.InspectTime).ToListAsync();
    }
}

/// <summary>
/// Reads through the context provider with AsNoTracking, so the returned entities are not tracked
/// and changes made to them are not picked up by SaveChanges.
/// </summary>
public class EfCoreDeviceInspectResultReadOnlyRepository : IDeviceInspectResultReadOnlyRepository, ITransientDependency
{
    private readonly IDbContextProvider<ExecDbContext> _dbContextProvider;

    public EfCoreDeviceInspectResultReadOnlyRepository(IDbContextProvider<ExecDbContext> dbContextProvider)
    {
        _dbContextProvider = dbContextProvider;
    }

    /// <summary>
    /// All device results of the device, newest first by CompletedTime, with no paging.
    /// </summary>
    public async Task<List<DeviceInspectResult>> GetListAsync(Guid deviceId)
    {
        return await (await _dbContextProvider.GetDbContextAsync()).DeviceInspectResults.AsNoTracking()
            .Where(x => x.DeviceId == deviceId).OrderByDescending(x => x.CompletedTime).ToListAsync();
    }
}

public class EfCoreInspectItemResultReadOnlyRepository : IInspectItemResultReadOnlyRepository, ITransientDependency
{
    private readonly IDbContextProvider<ExecDbContext> _dbContextProvider;

    public EfCoreInspectItemResultReadOnlyRepository(IDbContextProvider<ExecDbContext> dbContextProvider)
    {
        _dbContextProvider = dbContextProvider;
    }

    /// <summary>
    /// Example: skipCount 0 with maxResultCount 50 returns the device's 50 most recent item results
    /// by InspectTime.
    /// </summary>
    public async Task<List<InspectItemResult>> GetListAsync(Guid deviceId, int skipCount, int maxResultCount)
    {
        return await (await _dbContextProvider.GetDbContextAsync()).InspectItemResults.AsNoTracking()
            .Where(x => x.DeviceId == deviceId).OrderByDescending(x => x.InspectTime).Skip(skipCount).Take(maxResultCount).ToListAsync();
    }
}
