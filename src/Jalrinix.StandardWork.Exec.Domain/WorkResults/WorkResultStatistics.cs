/*
 * Per-work-result counts of devices, exceptional and missed devices, inspect items, notes and
 * images, plus a duration, kept as a separate multi-tenant aggregate that the repositories load
 * and join by WorkResultId.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.StandardWork.Exec.WorkResults;

public class WorkResultStatistics : AggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    /// <summary>
    /// Holds WorkResult.Id, not WorkResultIdentity; FindByResultIdAsync and the statistics join
    /// both match on this key.
    /// </summary>
    public Guid WorkResultId { get; protected set; }
    public Guid WorkResultIdentity { get; protected set; }
    public int DeviceCount { get; set; }
    public int ExceptionalDeviceCount { get; set; }
    public int MissDeviceCount { get; set; }
    public int InspectItemCount { get; set; }
    public int ExceptionalInspectItemCount { get; set; }
    public int NoteCount { get; set; }
    public int ImgCount { get; set; }
    public double Duration { get; set; }

    protected WorkResultStatistics()
    {
    }

    public WorkResultStatistics(Guid id, Guid workResultId, Guid workResultIdentity, Guid? tenantId) : base(id)
    {
        WorkResultId = workResultId;
        WorkResultIdentity = workResultIdentity;
        TenantId = tenantId;
    }
}
