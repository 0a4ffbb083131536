/*
 * Repository and manager contracts for device and item inspection results, including filtered,
 * paged and per-run queries and read-only lookups.
 */
using Jalrinix.StandardWork.Exec.DeviceResults;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.StandardWork.Exec.Result;

public interface IDeviceInspectResultRepository : IRepository<DeviceInspectResult, Guid>
{
    /// <summary>
    /// Every filter is optional; a null argument applies no condition for that field.
    /// </summary>
    Task<long> GetCountAsync(string filter = null, Guid? workResultIdentity = null, Guid? workId = null, Guid? deviceId = null, Guid? userId = null,
        int? status = null, ResultStatus? resultStatus = null, DateTime? inspectTimeMin = null, DateTime? inspectTimeMax = null);

    /// <summary>
    /// Takes the same filters as GetCountAsync, so a caller can pass identical arguments to both
    /// for a count that matches the page. The defaults, int.MaxValue rows and skip 0, return every
    /// match.
    /// </summary>
    Task<List<DeviceInspectResult>> GetListAsync(string filter = null, Guid? workResultIdentity = null, Guid? workId = null, Guid? deviceId = null,
        Guid? userId = null, int? status = null, ResultStatus? resultStatus = null, DateTime? inspectTimeMin = null, DateTime? inspectTimeMax = null,
        string sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0);

    /// <summary>
    /// Loads all device results of one run by its WorkResultIdentity; statistics use this to list
    /// the run's devices.
    /// </summary>
    Task<List<DeviceInspectResult>> GetListByResultAsync(Guid workResultIdentity);

    Task<List<DeviceInspectResult>> DeviceHistoryDataAsync(Guid deviceId, DateTime? start, DateTime? end);

    /// <summary>
    /// Returns one result for the device, so callers must handle null when it has none.
    /// </summary>
    Task<DeviceInspectResult> FindLastAsync(Guid deviceId);
}

public interface IInspectItemResultRepository : IRepository<InspectItemResult, Guid>
{
    /// <summary>
    /// Parameter order differs from GetCountAsync: sorting and filter come after the four Guid
    /// filters, so positional calls cannot be copied between them.
    /// </summary>
    Task<List<InspectItemResult>> GetListAsync(Guid? workId = null, Guid? deviceId = null, Guid? WorkResultIdentity = null, Guid? inspectItemId = null,
        string sorting = null, string filter = null, int maxResultCount = int.MaxValue, int skipCount = 0);

    Task<long> GetCountAsync(Guid? workId = null, Guid? deviceId = null, Guid? workResultIdentity = null, string filter = null);

    Task<List<InspectItemResult>> GetListByResultAsync(Guid workResultIdentity);

    /// <summary>
    /// Both arguments are Guids, so swapping inspectItemId and workResultIdentity compiles but
    /// matches different rows.
    /// </summary>
    Task<InspectItemResult> FindAsync(Guid inspectItemId, Guid workResultIdentity);

    Task<List<InspectItemResult>> GetListbyIdentityAsync(Guid workResultIdentity, Guid? workId = null, Guid? deviceId = null);

    Task<List<InspectItemResult>> GetListbyDeviceAsync(Guid deviceId, DateTime? start, DateTime? end);
}

public interface IDeviceInspectResultReadOnlyRepository
{
    Task<List<DeviceInspectResult>> GetListAsync(Guid deviceId);
}

public interface IInspectItemResultReadOnlyRepository
{
    /// <summary>
    /// Paging arguments have no defaults here; callers always choose skip and size.
    /// </summary>
    Task<List<InspectItemResult>> GetListAsync(Guid deviceId, int skipCount, int maxResultCount);
}

public interface IDeviceInspectResultManager
{
    Task<DeviceInspectResult> FindAsync(Guid id);
    Task<DeviceInspectResult> UpdateAsync(DeviceInspectResult deviceInspectResult);
}

public interface IInspectItemResultManager
{
    Task<InspectItemResult> CreateAsync(InspectItemResult inspectItemResult);
    Task<InspectItemResult> UpdateAsync(InspectItemResult inspectItemResult);
    Task DeleteAsync(Guid id);
    Task<InspectItemResult> FindAsync(Guid id);
}
