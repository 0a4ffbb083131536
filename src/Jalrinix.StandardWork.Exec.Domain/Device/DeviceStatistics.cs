/*
 * Domain entities for inspection counters: DeviceResultStatistics holds counts for one device
 * result within one work result, and DeviceStatistics holds totals per device. Identity fields
 * have protected setters and are fixed by the constructors. The counters have public setters, so
 * the code computing statistics can update them in place. The repository interfaces add lookups by
 * work result identity, by device, and by a set of device ids.
 */
using Jalrinix.StandardWork.Exec.Result;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.StandardWork.Exec.Device;

public class DeviceResultStatistics : AggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public Guid DeviceResultId { get; protected set; }
    public Guid DeviceId { get; protected set; }
    public Guid WorkResultIdentity { get; protected set; }
    public int InspectItemCount { get; set; }
    public int ExceptionInspectItemCount { get; set; }
    public int NoteCount { get; set; }
    public int ImgCount { get; set; }
    /// <summary>
    /// Navigation to the device result; the constructor does not set it.
    /// </summary>
    public DeviceInspectResult Result { get; set; }

    /// <summary>
    /// Parameterless constructor for the persistence layer to materialize rows; domain code uses
    /// the public constructor.
    /// </summary>
    protected DeviceResultStatistics()
    {
    }

    public DeviceResultStatistics(Guid id, Guid deviceResultId, Guid deviceId, Guid workResultIdentity, Guid? tenantId) : base(id)
    {
        DeviceResultId = deviceResultId;
        DeviceId = deviceId;
        WorkResultIdentity = workResultIdentity;
        TenantId = tenantId;
    }
}

public class DeviceStatistics : AggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public Guid DeviceId { get; protected set; }
    public int InspectCount { get; set; }
    public int InspectItemCount { get; set; }
    public int ExceptionInspectItemCount { get; set; }
    public int NoteCount { get; set; }
    public int ImgCount { get; set; }

    protected DeviceStatistics()
    {
    }

    /// <summary>
    /// Counters start at zero, so a new row shows no inspections until they are updated.
    /// </summary>
    public DeviceStatistics(Guid id, Guid deviceId, Guid? tenantId) : base(id)
    {
        DeviceId = deviceId;
        TenantId = tenantId;
    }
}

public interface IDeviceResultStatisticsRepository : IRepository<DeviceResultStatistics, Guid>
{
    Task<List<DeviceResultStatistics>> GetByWorkResultIdentityAsync(Guid workResultIdentity);

    Task<List<DeviceResultStatistics>> GetListbyDeviceAsync(Guid deviceId);
}

public interface IDeviceStatisticsRepository : IRepository<DeviceStatistics, Guid>
{
    Task<List<DeviceStatistics>> GetListAsync(Guid[] deviceIds);
}
