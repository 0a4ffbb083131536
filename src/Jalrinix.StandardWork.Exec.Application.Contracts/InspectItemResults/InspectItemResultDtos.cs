/*
 * Transfer shapes for per-item inspection results, their history records and their queries.
 * InspectItemResultCreateDto derives from InspectItemResultUpdateDto, so every update field is
 * also a create field, and a property added to the update type appears on create too. Result
 * values, status and limits travel as strings, leaving parsing and comparison to the code that
 * consumes them. The read models get audit fields from CreationAuditedEntityDto, and
 * InspectItemResultDto can carry a TaskDto from the work design namespace.
 */
using Jalrinix.StandardWork.Exec.InspectResults;
using Jalrinix.StandardWork.Exec.WorkResults;
using Jalrinix.StandardWork.WorkDesign.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.StandardWork.Exec.InspectItemResults;

/// <summary>
/// Read model for one item result; DeviceId and WorkResultIdentity place it under a device result
/// within a work result.
/// </summary>
public class InspectItemResultDto : CreationAuditedEntityDto<Guid>
{
    public Guid? TenantId { get; set; }
    public Guid WorkId { get; set; }
    public Guid InspectItemId { get; set; }
    public string InspectItemName { get; set; }
    public DateTime InspectTime { get; set; }
    public string Result { get; set; }
    public string Status { get; set; }
    public string UnitName { get; set; }
    public string MinLimit { get; set; }
    public string MaxLimit { get; set; }
    public string ImportanceLevel { get; set; }
    public Guid DeviceId { get; set; }
    public Guid WorkResultIdentity { get; set; }
    public string Gps { get; set; }
    public bool Rewrite { get; set; }
    public InspectItemResultType ResultType { get; set; }
    public string DataType { get; set; }
    public CheckStatus Check { get; set; }
    public string CheckRemark { get; set; }
    public TaskDto WorkTask { get; set; }
    /// <summary>
    /// HasNode is a plain flag set by whoever builds the DTO; no field here derives it.
    /// </summary>
    public bool HasNode { get; set; }
}

/// <summary>
/// Create payload that inherits the item, limit, device and identity fields and adds work, timing
/// and remark fields.
/// </summary>
public class InspectItemResultCreateDto : InspectItemResultUpdateDto
{
    public Guid WorkId { get; set; }
    public Guid? WorkflowId { get; set; }
    public string InspectItemName { get; set; }
    public DateTime InspectTime { get; set; }
    public string Remark { get; set; }
    public string RemarkImages { get; set; }
    public string ForwardTo { get; set; }
    /// <summary>
    /// Optional nested note with no initializer, so it is null when the sender supplies none.
    /// </summary>
    public InspectItemEventRepairNoteCreateDto RepairNote { get; set; }
}

public class InspectItemEventRepairNoteCreateDto
{
    public string Remark { get; set; }
    public string RemarkImages { get; set; }
    public string ForwardTo { get; set; }
}

/// <summary>
/// Base of the create payload; changing a property here also changes the create contract.
/// </summary>
public class InspectItemResultUpdateDto
{
    public Guid InspectItemId { get; set; }
    public string Result { get; set; }
    public string Status { get; set; }
    public string UnitName { get; set; }
    public string MinLimit { get; set; }
    public string MaxLimit { get; set; }
    public string ImportanceLevel { get; set; }
    public Guid DeviceId { get; set; }
    public Guid WorkResultIdentity { get; set; }
    public string Gps { get; set; }
    public bool Rewrite { get; set; }
}

public class GetInspectItemResultsInput : PagedAndSortedResultRequestDto
{
    public string Filter { get; set; }
    public Guid? WorkId { get; set; }
    public Guid? DeviceId { get; set; }
    public Guid? WorkResultIdentity { get; set; }
}

/// <summary>
/// History query in which the item and both ends of the time range are optional.
/// </summary>
public class GetHistoryDto
{
    public Guid? InspectItemId { get; set; }
    public DateTime? Start { get; set; }
    public DateTime? End { get; set; }
}

public class CheckDto
{
    public int AllNum { get; set; }
    public int CheckNum { get; set; }
}

/// <summary>
/// Identifies one item within a work result by WorkResultIdentity plus InspectItemId, with a new
/// Result, ImportanceLevel and Remark.
/// </summary>
public class RewriteResultDto
{
    public Guid WorkResultIdentity { get; set; }
    public Guid InspectItemId { get; set; }
    public string Result { get; set; }
    public string ImportanceLevel { get; set; }
    public string Remark { get; set; }
}

/// <summary>
/// Record read model; unlike InspectItemResultDto, its DeviceId, InspectItemId and
/// WorkResultIdentity are nullable.
/// </summary>
public class InspectItemResultRecordDto : CreationAuditedEntityDto<Guid>
{
    public Guid? TenantId { get; set; }
    public string InspectItemName { get; set; }
    public string Result { get; set; }
    public DateTime InspectTime { get; set; }
    public string ImportanceLevel { get; set; }
    public Guid? DeviceId { get; set; }
    public Guid? InspectItemId { get; set; }
    public Guid? WorkResultIdentity { get; set; }
    public string Status { get; set; }
    public string UnitName { get; set; }
    public string MinLimit { get; set; }
    public string MaxLimit { get; set; }
    public bool Rewrite { get; set; }
}

/// <summary>
/// Create payload for a record; it carries no device, item or identity field.
/// </summary>
public class CreateInspectItemResultRecordDto
{
    public string InspectItemName { get; set; }
    public string Result { get; set; }
    public DateTime InspectTime { get; set; }
    public string UnitName { get; set; }
    public string MinLimit { get; set; }
    public string MaxLimit { get; set; }
}

/// <summary>
/// MinTime and MaxTime are non-nullable, so an omitted bound arrives as DateTime.MinValue; Names is
/// null unless given.
/// </summary>
public class GetInspectItemResultRecordInput
{
    public DateTime MinTime { get; set; }
    public DateTime MaxTime { get; set; }
    public List<string> Names { get; set; }
}

/// <summary>
/// Service contracts with no members declared.
/// </summary>
public interface IInspectItemResultAppService : IApplicationService
{
}

public interface IInspectItemResultRecordAppService : IApplicationService
{
}
