/*
 * One execution of a work definition, with its timing, pauses, signature, workflow status and
 * executing users, plus the enums and transfer shapes around it. Code is set only in the
 * constructor, and Update rewrites the remaining core fields, TenantId included. SetStatus is the
 * only member shown here that raises a local event.
 */
using Jalrinix.StandardWork.WorkDesign.Works;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.StandardWork.Exec.WorkResults;

public class WorkResult : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public string Code { get; protected set; }
    public Guid WorkId { get; protected set; }
    public virtual Work Work { get; set; }
    /// <summary>
    /// A Guid separate from Id; device and item results refer to the run through this value.
    /// </summary>
    public Guid WorkResultIdentity { get; protected set; }
    public DateTime StartTime { get; protected set; }
    public DateTime? EndTime { get; protected set; }
    public WorkflowStatus WorkExecStatus { get; protected set; }
    public int PauseTimes { get; protected set; }
    /// <summary>
    /// Stored pause length beside PauseTimes; its unit is not fixed by the code shown here.
    /// </summary>
    public double PauseTiemLength { get; protected set; }
    public string Signature { get; protected set; }
    public Guid? WorkRecordId { get; protected set; }
    public string Imei { get; set; }
    public Guid? WorkflowInstanceId { get; set; }
    /// <summary>
    /// Starts as an empty list so AddExecUser can test and add without a null check.
    /// </summary>
    public ICollection<WorkResultExecUser> ExecUsers { get; protected set; } = new List<WorkResultExecUser>();

    protected WorkResult()
    {
    }

    public WorkResult(Guid id, DateTime startTime, Guid workId, string code, WorkflowStatus workExecStatus, Guid workResultIdentity,
        int pauseTimes, double pauseTiemLength, string signature, DateTime? endTime, Guid? tenantId) : base(id)
    {
        Code = code;
        TenantId = tenantId;
        Update(startTime, workId, workExecStatus, workResultIdentity, pauseTimes, pauseTiemLength, signature, endTime, tenantId);
    }

    public void Update(DateTime startTime, Guid workId, WorkflowStatus workExecStatus, Guid workResultIdentity, int pauseTimes,
        double pauseTiemLength, string signature, DateTime? endTime, Guid? tenantId)
    {
        StartTime = startTime;
        WorkId = workId;
        WorkExecStatus = workExecStatus;
        WorkResultIdentity = workResultIdentity;
        PauseTimes = pauseTimes;
        PauseTiemLength = pauseTiemLength;
        Signature = signature;
        EndTime = endTime;
        TenantId = tenantId;
    }

    public void SetWorkRecordId(Guid workRecordId) => WorkRecordId = workRecordId;

    public void SetEndTime(DateTime endTime) => EndTime = endTime;

    /// <summary>
    /// Ignores a user who is already listed, so adding the same user twice leaves one entry. The
    /// entry stores this run's Id, so it must already be set.
    /// </summary>
    public void AddExecUser(Guid userId)
    {
        if (ExecUsers.All(x => x.UserId != userId))
        {
            ExecUsers.Add(new WorkResultExecUser(Id, userId));
        }
    }

    /// <summary>
    /// Adds a WorkResultStateChangedEventData local event that carries this entity. ABP publishes
    /// local events when the unit of work saves, so status changes made through Update raise no
    /// event.
    /// </summary>
    public void SetStatus(WorkflowStatus status)
    {
        WorkExecStatus = status;
        AddLocalEvent(new WorkResultStateChangedEventData(this));
    }
}

public class WorkResultExecUser : Entity
{
    public Guid WorkResultId { get; protected set; }
    public Guid UserId { get; protected set; }

    protected WorkResultExecUser()
    {
    }

    public WorkResultExecUser(Guid workResultId, Guid userId)
    {
        WorkResultId = workResultId;
        UserId = userId;
    }
}

public class WorkResultStateChangedEventData
{
    public WorkResult Entity { get; }

    public WorkResultStateChangedEventData(WorkResult entity)
    {
        Entity = entity;
    }
}

/// <summary>
/// Complated is the same value as Success and Approved is the same as Pass, so a comparison with
/// either name of a pair matches both.
/// </summary>
public enum WorkflowStatus
{
    Success = 1,
    Complated = Success,
    WaitForExecutionAudit = 2,
    Pass = 3,
    Approved = Pass,
    Refuse = 4,
    Return = 5,
    Test = 6
}

/// <summary>
/// Four names share 0, so a status equal to WaitCheck also equals None, UnChecked and NotCheck.
/// .NET may format 0 as any one of those names.
/// </summary>
public enum CheckStatus
{
    None = 0,
    UnChecked = None,
    NotCheck = None,
    WaitCheck = None,
    Finished = 1
}

public enum WorkCheckInItemStatus
{
    Normal = 0,
    Freeze = 1
}

/// <summary>
/// Minimal run snapshot passed to the statistics job, which reads only Id.
/// </summary>
public class WorkResultSto
{
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public Guid WorkId { get; set; }
    public Guid WorkResultIdentity { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
}

/// <summary>
/// Run fields plus device and item counts split into normal, abnormal and missing.
/// </summary>
public class WorkResultEto
{
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public string Code { get; set; }
    public Guid WorkId { get; set; }
    public Guid WorkResultIdentity { get; set; }
    public WorkflowStatus WorkExecStatus { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public int DeviceCount { get; set; }
    public int NormalDevice { get; set; }
    public int AbnormalDevice { get; set; }
    public int MissDevice { get; set; }
    public int ItemCount { get; set; }
    public int NormalItem { get; set; }
    public int AbnormalItem { get; set; }
    public int MissItem { get; set; }
}
