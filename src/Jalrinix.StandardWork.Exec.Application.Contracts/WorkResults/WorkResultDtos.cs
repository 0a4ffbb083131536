/*
 * Transfer shapes for whole work results: the read model, its statistics, create and update
 * payloads, queries, history points, export rows and composite detail views. WorkResultCreateDto
 * nests DeviceInspectResultCreateDto, which nests InspectItemResultCreateDto, so one create
 * payload can carry a complete work result down to item values. WorkResultWithDetailsDto mirrors
 * that nesting on the read side through DeviceResultWithDetailsDto and adds notes.
 * WorkResultIdentity is the key shared with device results, item results, notes and statistics,
 * and it is separate from the entity Id.
 */
using Jalrinix.AbpExtensions.Users;
using Jalrinix.StandardWork.Exec.DeviceInspectResults;
using Jalrinix.StandardWork.Exec.InspectItemResults;
using Jalrinix.StandardWork.Exec.InspectResults;
using Jalrinix.StandardWork.Exec.WorkAudits;
using Jalrinix.StandardWork.WorkDesign.TaskGroups;
using Jalrinix.StandardWork.WorkDesign.Tasks;
using Jalrinix.StandardWork.WorkDesign.Works;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.StandardWork.Exec.WorkResults;

/// <summary>
/// Read model whose base type adds Id, CreationTime and CreatorId; the counters below are flat
/// fields filled independently of the nested Statistics object.
/// </summary>
public class WorkResultDto : CreationAuditedEntityDto<Guid>
{
    public Guid? TenantId { get; set; }
    public string Code { get; set; }
    public Guid WorkId { get; set; }
    public WorkDto Work { get; set; }
    /// <summary>
    /// Distinct from Id: Id is the entity key, while this identity is what device results, items
    /// and notes reference.
    /// </summary>
    public Guid WorkResultIdentity { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public WorkflowStatus WorkExecStatus { get; set; }
    public int PauseTimes { get; set; }
    /// <summary>
    /// Double with no unit stated here; the property name is part of the contract, so renaming it
    /// changes what callers send and receive.
    /// </summary>
    public double PauseTiemLength { get; set; }
    public string Signature { get; set; }
    public Guid? WorkRecordId { get; set; }
    public string Imei { get; set; }
    public Guid? WorkflowInstanceId { get; set; }
    public WorkResultStatisticsDto Statistics { get; set; }
    public List<UserDto> ExecUsers { get; set; }
    public UserDto Designer { get; set; }
    /// <summary>
    /// AuditResultDto holds one audit and AuditRecords a list; neither has an initializer, so both
    /// can be null.
    /// </summary>
    public AuditResultDto AuditResultDto { get; set; }
    public List<AuditResultDto> AuditRecords { get; set; }
    public int DeviceCount { get; set; }
    public int NormalDevice { get; set; }
    public int AbnormalDevice { get; set; }
    public int MissDevice { get; set; }
    public int ItemCount { get; set; }
    public int NormalItem { get; set; }
    public int AbnormalItem { get; set; }
    public int MissItem { get; set; }
    public int CheckItem { get; set; }
    public int ImgCount { get; set; }
    public int NoteCount { get; set; }
    public string WorkName { get; set; }
    public int ComplexStars { get; set; }
    public string ExecUserNames { get; set; }
    public string StatusDisplay { get; set; }
    public string HighestPonderance { get; set; }
    public double TotalHours { get; set; }
    public int StopedDeviceCount { get; set; }
}

/// <summary>
/// Statistics row carrying both WorkResultId and WorkResultIdentity; Duration is a double with no
/// unit stated.
/// </summary>
public class WorkResultStatisticsDto
{
    public Guid Id { get; set; }
    public Guid WorkResultId { get; set; }
    public Guid WorkResultIdentity { get; set; }
    public int DeviceCount { get; set; }
    public int ExceptionalDeviceCount { get; set; }
    public int MissDeviceCount { get; set; }
    public int InspectItemCount { get; set; }
    public int ExceptionalInspectItemCount { get; set; }
    public int NoteCount { get; set; }
    public int ImgCount { get; set; }
    public double Duration { get; set; }
}

/// <summary>
/// Create payload for a whole work result; DeviceResults starts as an empty list, so a payload
/// built in code never has a null device list.
/// </summary>
public class WorkResultCreateDto
{
    public Guid WorkId { get; set; }
    public Guid? WorkflowId { get; set; }
    public Guid Identifier { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public WorkflowStatus WorkExecStatus { get; set; }
    public int PauseTimes { get; set; }
    public double PauseTiemLength { get; set; }
    public string Signature { get; set; }
    public Guid? WorkRecordId { get; set; }
    /// <summary>
    /// One string; its separator or format is not defined here.
    /// </summary>
    public string ExecuteUserIds { get; set; }
    public string Remark { get; set; }
    public string RemarkImages { get; set; }
    public string ForwardTo { get; set; }
    public List<DeviceInspectResultCreateDto> DeviceResults { get; set; } = new();
}

/// <summary>
/// Update payload limited to the end time and the status.
/// </summary>
public class WorkResultUpdateDto
{
    public DateTime? EndTime { get; set; }
    public WorkflowStatus WorkExecStatus { get; set; }
}

/// <summary>
/// Paged, sorted query whose four time bounds give a lower and upper limit for start time and for
/// end time; the lower-case importanceLevel name is part of the contract.
/// </summary>
public class GetWorkResultsInput : PagedAndSortedResultRequestDto
{
    public string Filter { get; set; }
    public string BuildingName { get; set; }
    public string CompanyName { get; set; }
    public DateTime? StartXLargerThanStartTime { get; set; }
    public DateTime? StartXLowerThanStartTime { get; set; }
    public DateTime? EndXLargerThanEndTime { get; set; }
    public DateTime? EndXLowerThanEndTime { get; set; }
    public Guid? WorkId { get; set; }
    public Guid? WorkRecordId { get; set; }
    public Guid? WorkFlowTaskGroupId { get; set; }
    public bool? IsExceptional { get; set; }
    public string importanceLevel { get; set; }
    /// <summary>
    /// Accepts several workflow states at once and is null unless given.
    /// </summary>
    public List<WorkflowStatus> Status { get; set; }
    public Guid? UserId { get; set; }
    public bool? IsTiming { get; set; }
    public List<Guid> TaskPlanIds { get; set; }
}

public class CheckInput
{
    public Guid WorkResultIdentity { get; set; }
    public Guid? WorkId { get; set; }
    public string WorkName { get; set; }
    public Guid? DeviceId { get; set; }
    public string DeviceName { get; set; }
    public Guid? InspectItemId { get; set; }
    public string InspectName { get; set; }
    public string Remark { get; set; }
}

public class WorkHistoryInput
{
    public Guid WorkId { get; set; }
    public DateTime? Start { get; set; }
    public DateTime? End { get; set; }
}

/// <summary>
/// One point in a work's history: device and item counts, plus image and note counts, at an
/// inspection time.
/// </summary>
public class WorkHistoryData
{
    public DateTime InspectTime { get; set; }
    public int NormalDevice { get; set; }
    public int AbNormalDevice { get; set; }
    public int MissDevice { get; set; }
    public int NormalItem { get; set; }
    public int AbnormalItem { get; set; }
    public int MissItem { get; set; }
    public int ImgCount { get; set; }
    public int NoteCount { get; set; }
}

/// <summary>
/// Export row for one device; Items starts empty, and each ItemExport holds display strings only,
/// Time included, so values are formatted before the row is filled.
/// </summary>
public class ExportExcelDto
{
    public string WorkName { get; set; }
    public string DeviceName { get; set; }
    public string Stop { get; set; }
    public List<ItemExport> Items { get; set; } = new();
}

public class ItemExport
{
    public string ItemName { get; set; }
    public string Result { get; set; }
    public string Time { get; set; }
    public string User { get; set; }
}

/// <summary>
/// Pairs a task group with its tasks; Tasks starts empty.
/// </summary>
public class TaskGroupWithDetails
{
    public TaskGroupDto TaskGroup { get; set; }
    public List<TaskDto> Tasks { get; set; } = new();
}

/// <summary>
/// Full view of one work result; Result and Statistics sit apart from the device list and the
/// notes, and both lists start empty.
/// </summary>
public class WorkResultWithDetailsDto
{
    public WorkResultDto Result { get; set; }
    public WorkResultStatisticsDto Statistics { get; set; }
    public List<DeviceResultWithDetailsDto> DeviceResults { get; set; } = new();
    public List<InspectResultDto> Notes { get; set; } = new();
}

public class WorkResultWithStatisticDto
{
    public WorkResultDto Result { get; set; }
    public WorkResultStatisticsDto Statistics { get; set; }
    public List<UserDto> ExecUsers { get; set; }
}

/// <summary>
/// MaxResultCount defaults to 10 when a caller omits it.
/// </summary>
public class ExecStatisticInput
{
    public int MaxResultCount { get; set; } = 10;
}

/// <summary>
/// Two independent flags; nothing here stops both being true.
/// </summary>
public class WorkResultSettingDto
{
    public bool AutoPushEvent { get; set; }
    public bool PushEventAfterAudited { get; set; }
}

public interface IWorkResultAppService : IApplicationService
{
}

/// <summary>
/// Looks up a work result either by entity Id or by result identifier; these are different keys, so
/// passing one to the other method searches the wrong field.
/// </summary>
public interface IWorkResultProvider
{
    Task<WorkResultDto> GetAsync(Guid id);
    Task<WorkResultDto> GetByResultIdentifierAsync(Guid id);
}
