/*
 * One inspected item's reading within a work run on a device, together with its review state.
 * WorkId, InspectItemName, InspectTime and TenantId are fixed at construction. Update, SetResult,
 * SetImportanceLevel and SetCheck change the rest. Rewrite, ResultType and DataType have public
 * setters.
 */
using Jalrinix.StandardWork.Exec.InspectItem;
using Jalrinix.StandardWork.Exec.InspectResults;
using Jalrinix.StandardWork.Exec.WorkResults;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.StandardWork.Exec.Result;

public class InspectItemResult : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public Guid WorkId { get; protected set; }
    public Guid InspectItemId { get; protected set; }
    public string InspectItemName { get; protected set; }
    public DateTime InspectTime { get; protected set; }
    public string Result { get; protected set; }
    public string Status { get; protected set; }
    public string UnitName { get; protected set; }
    public string MinLimit { get; protected set; }
    public string MaxLimit { get; protected set; }
    public string ImportanceLevel { get; protected set; }
    public Guid DeviceId { get; protected set; }
    public Guid WorkResultIdentity { get; protected set; }
    public string Gps { get; protected set; }
    public bool Rewrite { get; set; }
    /// <summary>
    /// Statistics skip results whose type is Empty, so such rows add to no counts.
    /// </summary>
    public InspectItemResultType ResultType { get; set; }
    public string DataType { get; set; }
    /// <summary>
    /// Starts at None, the value also named UnChecked, NotCheck and WaitCheck, until
    /// SetCheck(true).
    /// </summary>
    public CheckStatus Check { get; protected set; }
    public string CheckRemark { get; protected set; }

    protected InspectItemResult()
    {
    }

    public InspectItemResult(Guid id, Guid workId, Guid inspectItemId, string inspectItemName, DateTime inspectTime, string result, string status,
        string unitName, string minLimit, string maxLimit, string importanceLevel, Guid deviceId, Guid workResultIdentity, string gps, bool rewrite,
        Guid? tenantId) : base(id)
    {
        WorkId = workId;
        InspectItemName = inspectItemName;
        InspectTime = inspectTime;
        TenantId = tenantId;
        Update(inspectItemId, result, status, unitName, minLimit, maxLimit, importanceLevel, deviceId, workResultIdentity, gps, rewrite);
    }

    /// <summary>
    /// Overwrites every mutable reading field, including Rewrite, so partial updates must resend
    /// current values.
    /// </summary>
    public void Update(Guid inspectItemId, string result, string status, string unitName, string minLimit, string maxLimit, string importanceLevel,
        Guid deviceId, Guid workResultIdentity, string gps, bool rewrite)
    {
        InspectItemId = inspectItemId;
        Result = result;
        Status = status;
        UnitName = unitName;
        MinLimit = minLimit;
        MaxLimit = maxLimit;
        ImportanceLevel = importanceLevel;
        DeviceId = deviceId;
        WorkResultIdentity = workResultIdentity;
        Gps = gps;
        Rewrite = rewrite;
    }

    /// <summary>
    /// True for any ImportanceLevel other than Normal; both the device and work statistics count
    /// items through this.
    /// </summary>
    public bool IsAbnormal() => InspectItemResultHelper.isAbnormal(ImportanceLevel);

    /// <summary>
    /// True gives Finished and false gives None. The remark is always replaced, so calling without
    /// one clears any earlier remark.
    /// </summary>
    public void SetCheck(bool check, string remark = null)
    {
        Check = check ? CheckStatus.Finished : CheckStatus.None;
        CheckRemark = remark;
    }

    public void SetResult(string result) => Result = result;

    public void SetImportanceLevel(string importanceLevel) => ImportanceLevel = importanceLevel;
}
