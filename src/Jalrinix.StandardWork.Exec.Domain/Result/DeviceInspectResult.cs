/*
 * Per-device outcome of one work run, plus a holder that pairs it with its statistics and item
 * results. WorkId, DeviceName, CompletedTime, WorkVersion and TenantId are fixed at construction.
 * Update rewrites the remaining fields, and ResultStatus changes only through SetResultStatus.
 */
using Jalrinix.StandardWork.Exec.DeviceResults;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.StandardWork.Exec.Result;

public class DeviceInspectResult : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public Guid WorkId { get; protected set; }
    public string WorkVersion { get; protected set; }
    public Guid DeviceId { get; protected set; }
    public string DeviceName { get; protected set; }
    /// <summary>
    /// Status is a raw integer stored next to its display name StatusName; the two are set together
    /// only in Update.
    /// </summary>
    public int Status { get; protected set; }
    public string StatusName { get; protected set; }
    public Guid WorkResultIdentity { get; protected set; }
    public DateTime CompletedTime { get; protected set; }
    public DateTime? UnlockTime { get; protected set; }
    public string UnlockProof { get; protected set; }
    public string Gps { get; protected set; }
    /// <summary>
    /// Not set by the constructor, so it reads Normal (0) until SetResultStatus runs; statistics
    /// count Abnormal and Miss values here.
    /// </summary>
    public ResultStatus ResultStatus { get; protected set; }

    protected DeviceInspectResult()
    {
    }

    public DeviceInspectResult(Guid id, Guid workId, Guid deviceId, string deviceName, int status, string statusName, Guid workResultIdentity,
        DateTime completedTime, DateTime? unlockTime, string unlockProof, string gps, string workVersion, Guid? tenantId) : base(id)
    {
        WorkId = workId;
        DeviceName = deviceName;
        CompletedTime = completedTime;
        WorkVersion = workVersion;
        TenantId = tenantId;
        Update(deviceId, status, statusName, workResultIdentity, unlockProof, unlockTime, gps);
    }

    public void Update(Guid deviceId, int status, string statusName, Guid workResultIdentity, string unlockProof, DateTime? unlockTime, string gps)
    {
        DeviceId = deviceId;
        Status = status;
        StatusName = statusName;
        WorkResultIdentity = workResultIdentity;
        UnlockProof = unlockProof;
        UnlockTime = unlockTime;
        Gps = gps;
    }

    public void SetResultStatus(ResultStatus resultStatus) => ResultStatus = resultStatus;
}

/// <summary>
/// Read model; InspectItemResults starts as an empty list, while Statistics stays null unless
/// assigned.
/// </summary>
public class DeviceResultWithDetails
{
    public DeviceInspectResult Result { get; set; }
    public Device.DeviceResultStatistics Statistics { get; set; }
    public List<InspectItemResult> InspectItemResults { get; set; } = new();
}
