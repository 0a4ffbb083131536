/*
 * Holds one note recorded against a work result, optionally narrowed to a work, device and inspect
 * item, with attached files and copied-to users. The constructor fixes the identifying fields.
 * SetType, Rewrite, SetFile and CopyToUser then fill in the note type, an old/new value pair and
 * child rows. Each child row carries this result's Id as read at the time of the call.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.StandardWork.Exec.InspectResults;

public class InspectResult : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public Guid WorkResultIdentity { get; protected set; }
    public string Text { get; protected set; }
    public Guid? WorkId { get; protected set; }
    public string WorkName { get; protected set; }
    public Guid? DeviceId { get; protected set; }
    public string DeviceName { get; protected set; }
    public Guid? InspectItemId { get; protected set; }
    public string InspectItemName { get; protected set; }
    public Guid? ParentId { get; protected set; }
    /// <summary>
    /// Not set by the constructor, so a new result reads as Work (0) until SetType is called.
    /// </summary>
    public NoteType NoteType { get; protected set; }
    public string OldValue { get; protected set; }
    public string NewValue { get; protected set; }
    /// <summary>
    /// Initialised here so SetFile and CopyToUser can add to a freshly constructed instance.
    /// </summary>
    public ICollection<InspectResultFileToken> FileTokens { get; protected set; } = new List<InspectResultFileToken>();
    public ICollection<InspectResultCopyToUser> CopyToUsers { get; protected set; } = new List<InspectResultCopyToUser>();

    protected InspectResult()
    {
    }

    /// <summary>
    /// Parameters map by position, not by name: index becomes Text, WopInspectId and WopInspectName
    /// become WorkId and WorkName, and res becomes ParentId.
    /// </summary>
    public InspectResult(Guid id, Guid identity, string index, Guid? WopInspectId, string WopInspectName, Guid? deviceId, string deviceName,
        Guid? inspectItemId, string inspectItemName, Guid? res, Guid? tenantId) : base(id)
    {
        WorkResultIdentity = identity;
        Text = index;
        WorkId = WopInspectId;
        WorkName = WopInspectName;
        DeviceId = deviceId;
        DeviceName = deviceName;
        InspectItemId = inspectItemId;
        InspectItemName = inspectItemName;
        ParentId = res;
        TenantId = tenantId;
    }

    public void SetType(NoteType noteType) => NoteType = noteType;

    /// <summary>
    /// Each call appends a new row, so calling it twice with the same userId gives two rows.
    /// </summary>
    public void CopyToUser(Guid userId) => CopyToUsers.Add(new InspectResultCopyToUser(Id, userId));

    /// <summary>
    /// The new token row copies this result's TenantId at the moment it is added.
    /// </summary>
    public void SetFile(string fileToken) => FileTokens.Add(new InspectResultFileToken(Id, fileToken, TenantId));

    /// <summary>
    /// Overwrites any earlier pair, with no check on either value.
    /// </summary>
    public void Rewrite(string oldValue, string newValue)
    {
        OldValue = oldValue;
        NewValue = newValue;
    }
}

public class InspectResultFileToken : Entity
{
    public Guid InspectResultId { get; protected set; }
    public string FileToken { get; protected set; }
    public Guid? TenantId { get; protected set; }

    protected InspectResultFileToken()
    {
    }

    public InspectResultFileToken(Guid inspectResultId, string fileToken, Guid? tenantId)
    {
        InspectResultId = inspectResultId;
        FileToken = fileToken;
        TenantId = tenantId;
    }
}

public class InspectResultCopyToUser : Entity
{
    public Guid InspectResultId { get; protected set; }
    public Guid UserId { get; protected set; }

    protected InspectResultCopyToUser()
    {
    }

    public InspectResultCopyToUser(Guid inspectResultId, Guid userId)
    {
        InspectResultId = inspectResultId;
        UserId = userId;
    }
}

/// <summary>
/// 工作结果 and 核查 are aliases with the same numbers as Work and CheckNote, so either name stores and
/// compares as 0 or 2.
/// </summary>
public enum NoteType
{
    Work = 0,
    工作结果 = Work,
    备注 = 1,
    CheckNote = 2,
    核查 = CheckNote,
    System = 3
}

/// <summary>
/// NoCheck is an alias of Empty; both are 1.
/// </summary>
public enum InspectItemResultType
{
    Normal = 0,
    Empty = 1,
    NoCheck = Empty,
    Remote = 2,
    Duty = 3
}

public interface IInspectResultRepository : IRepository<InspectResult, Guid>
{
    Task<List<InspectResult>> GetListAsync(Guid? workId, Guid? deviceId, Guid? inspectItemId, Guid? workResultIdentity, NoteType? noteType,
        string sorting, int maxResultCount, int skipCount);

    Task<long> GetCountAsync(Guid? workId, Guid? deviceId, Guid? inspectItemId, Guid? workResultIdentity, NoteType? noteType);

    /// <summary>
    /// Unlike the other two queries, workResultIdentity comes first and noteType is required, so
    /// the note type filter always applies.
    /// </summary>
    Task<List<InspectResult>> FindListbyIdAsync(Guid? workResultIdentity, Guid? workId, Guid? deviceId, Guid? inspectItemId, NoteType noteType);
}
