/*
 * Types for pushing work-result events. They include a creation-audited record that pairs a user
 * with a work result, its repository contract, and background-job arguments that name a work
 * result by WorkResultIdentity and tenant. There is also an event transfer object that describes
 * one inspected item with its device, and a contract for looking up a device's code and name. All
 * of them carry data only.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.StandardWork.Exec.WorkResultsEvent;

public class WorkResultEventPushRecord : CreationAuditedAggregateRoot<Guid>
{
    public Guid UserId { get; protected set; }
    public Guid WorkResultId { get; protected set; }

    protected WorkResultEventPushRecord()
    {
    }

    public WorkResultEventPushRecord(Guid id, Guid userId, Guid workResultId) : base(id)
    {
        UserId = userId;
        WorkResultId = workResultId;
    }
}

public interface IWorkResultEventPushRecordRepository : IRepository<WorkResultEventPushRecord, Guid>
{
}

public class WorkResultEventBackgroundJobArgs
{
    /// <summary>
    /// Jobs identify the work result by WorkResultIdentity rather than by entity Id, matching how
    /// the result repositories query device and item results.
    /// </summary>
    public Guid WorkResultIdentity { get; set; }
    public Guid? TenantId { get; set; }
}

public class WorkResultInspectItemEto
{
    public Guid WorkResultIdentity { get; set; }
    public Guid WorkId { get; set; }
    public Guid DeviceId { get; set; }
    public string DeviceCode { get; set; }
    public string DeviceName { get; set; }
    public Guid InspectItemId { get; set; }
    public string InspectItemName { get; set; }
    /// <summary>
    /// Result and ImportanceLevel are free text, in the same form as the string fields
    /// InspectItemResult is filtered on.
    /// </summary>
    public string Result { get; set; }
    public string ImportanceLevel { get; set; }
    public DateTime InspectTime { get; set; }
    public Guid? TenantId { get; set; }
}

public class DeviceInfo
{
    public Guid DeviceId { get; set; }
    public string DeviceCode { get; set; }
    public string DeviceName { get; set; }
}

public interface IDeviceProvider
{
    /// <summary>
    /// Supplies the code and name that WorkResultInspectItemEto also carries for a device.
    /// </summary>
    Task<DeviceInfo> GetAsync(Guid deviceId);
}
