/*
 * Domain types for inspect-item results, with an abnormality test, a realtime value lookup, repair
 * notes and a standalone result record. Notes and records are separate aggregates, each with its
 * own repository. They are tied to a work run and to an inspect item only through the Guid fields
 * they store.
 */
using Jalrinix.Common.Abstractions.SeverityLevels;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.StandardWork.Exec.InspectItem;

public static class InspectItemResultHelper
{
    public static bool isAbnormal(string importanceLevel) => importanceLevel.ParseImportanceLevel() != ImportanceLevel.Normal;
}

public interface IRealtimeDataProvider
{
    Task<string> GetAsync(Guid deviceId, Guid inspectItemId);
}

/// <summary>
/// A remark with optional images and a forward target, linked by Guid to a user, a work run
/// identity, an inspect item and one item result.
/// </summary>
public class InspectItemEventRepairNote : CreationAuditedAggregateRoot<Guid>
{
    public Guid UserId { get; protected set; }
    public Guid WorkResultIdentity { get; protected set; }
    public Guid InspectItemId { get; protected set; }
    public Guid InspectItemResultId { get; protected set; }
    public string Remark { get; protected set; }
    public string RemarkImages { get; protected set; }
    public string ForwardTo { get; protected set; }

    /// <summary>
    /// Parameterless constructor kept for ORM materialization; domain code uses the full
    /// constructor.
    /// </summary>
    protected InspectItemEventRepairNote()
    {
    }

    public InspectItemEventRepairNote(Guid id, Guid userId, Guid workResultIdentity, Guid inspectItemId, Guid inspectItemResultId, string remark,
        string remarkImages, string forwardTo) : base(id)
    {
        UserId = userId;
        WorkResultIdentity = workResultIdentity;
        InspectItemId = inspectItemId;
        InspectItemResultId = inspectItemResultId;
        Remark = remark;
        RemarkImages = remarkImages;
        ForwardTo = forwardTo;
    }
}

public interface IInspectItemEventRepairNoteRepository : IRepository<InspectItemEventRepairNote, Guid>
{
}

/// <summary>
/// A per-tenant record of one inspect-item reading, keyed in its repository by item name and
/// inspect time.
/// </summary>
public class InspectItemResultRecord : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public string InspectItemName { get; protected set; }
    public string Result { get; protected set; }
    public DateTime InspectTime { get; protected set; }
    public string ImportanceLevel { get; protected set; }
    public Guid? DeviceId { get; protected set; }
    public Guid? InspectItemId { get; protected set; }
    public Guid? WorkResultIdentity { get; protected set; }
    public string Status { get; protected set; }
    public string UnitName { get; protected set; }
    public string MinLimit { get; protected set; }
    public string MaxLimit { get; protected set; }
    public bool Rewrite { get; protected set; }

    protected InspectItemResultRecord()
    {
    }

    public InspectItemResultRecord(Guid id, string inspectItemName, string result, DateTime inspectTime, string importanceLevel, Guid? deviceId,
        Guid? inspectItemId, Guid? workResultIdentity, string status, string unitName, string minLimit, string maxLimit, bool rewrite,
        Guid? tenantId) : base(id)
    {
        // Rewrite and TenantId are set only here; Update leaves them unchanged on later calls.
        Rewrite = rewrite;
        TenantId = tenantId;
        Update(inspectItemName, result, inspectTime, importanceLevel, deviceId, inspectItemId, workResultIdentity, status, unitName, minLimit, maxLimit);
    }

    /// <summary>
    /// Replaces every other descriptive field in one call, so callers must pass current values for
    /// fields they do not mean to change.
    /// </summary>
    public void Update(string inspectItemName, string result, DateTime inspectTime, string importanceLevel, Guid? deviceId, Guid? inspectItemId,
        Guid? workResultIdentity, string status, string unitName, string minLimit, string maxLimit)
    {
        InspectItemName = inspectItemName;
        Result = result;
        InspectTime = inspectTime;
        ImportanceLevel = importanceLevel;
        DeviceId = deviceId;
        InspectItemId = inspectItemId;
        WorkResultIdentity = workResultIdentity;
        Status = status;
        UnitName = unitName;
        MinLimit = minLimit;
        MaxLimit = maxLimit;
    }
}

public interface IInspectItemResultRecordRepository : IRepository<InspectItemResultRecord, Guid>
{
    /// <summary>
    /// Looks a record up by item name plus inspect time rather than by Id.
    /// </summary>
    Task<InspectItemResultRecord> FindAsync(string inspectItemName, DateTime inspectTime);

    /// <summary>
    /// The upper time bound comes before the lower one, so positional callers must pass maxTime
    /// first.
    /// </summary>
    Task<List<InspectItemResultRecord>> GetListByNamesAsync(DateTime maxTime, DateTime minTime, List<string> names);
}
