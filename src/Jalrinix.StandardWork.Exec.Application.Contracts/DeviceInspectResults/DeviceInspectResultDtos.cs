/*
 * Data-transfer shapes for device-level inspection results: read models, create and update
 * payloads, query inputs, and detail records for asset inspections. A device result nests its item
 * results. A create payload carries a list of InspectItemResultCreateDto for each device, and the
 * read model carries InspectItemResultDto plus two statistics snapshots: one for this result and
 * one accumulated for the device. DeviceInspectDetailCreateDto and InspectItemDetailCreateDto
 * carry the same fields as the DeviceInspectDetail and InspectItemDetail constructors. The only
 * declared service operation is a batch create over a list of device results.
 */
using Jalrinix.StandardWork.Exec.DeviceResults;
using Jalrinix.StandardWork.Exec.InspectItemResults;
using Jalrinix.StandardWork.Exec.InspectResults;
using Jalrinix.StandardWork.WorkDesign.TaskGroups;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.StandardWork.Exec.DeviceInspectResults;

/// <summary>
/// Read model for one device's result within a work result; the base type adds Id, CreationTime and
/// CreatorId. Status is a raw int carried beside a separate StatusName string, and nothing here
/// ties one to the other.
/// </summary>
public class DeviceInspectResultDto : CreationAuditedEntityDto<Guid>
{
    public Guid? TenantId { get; set; }
    public Guid WorkId { get; set; }
    public string WorkVersion { get; set; }
    public Guid DeviceId { get; set; }
    public string DeviceName { get; set; }
    public int Status { get; set; }
    public string StatusName { get; set; }
    /// <summary>
    /// WorkResultIdentity ties this device result to its work result; the same key appears on
    /// statistics, item results and notes.
    /// </summary>
    public Guid WorkResultIdentity { get; set; }
    public DateTime CompletedTime { get; set; }
    public DateTime? UnlockTime { get; set; }
    public string UnlockProof { get; set; }
    public string Gps { get; set; }
    public ResultStatus ResultStatus { get; set; }
    public TaskGroupDto TaskGroup { get; set; }
    /// <summary>
    /// Per-result counters; DeviceStatisticsDto below holds the device's totals. Neither has an
    /// initializer, so both are null unless set.
    /// </summary>
    public DeviceInspectResultStatisticsDto DeviceInspectResultStatisticsDto { get; set; }
    public DeviceStatisticsDto DeviceStatisticsDto { get; set; }
    /// <summary>
    /// Starts as an empty list, so a freshly built instance can be enumerated or appended to
    /// without a null check.
    /// </summary>
    public List<InspectItemResultDto> InspectItemResults { get; set; } = new();
    /// <summary>
    /// Flat counters kept beside the nested statistics DTOs; nothing in this type keeps the two in
    /// step.
    /// </summary>
    public int ImgCount { get; set; }
    public int NoteCount { get; set; }
    public int InspectItemCount { get; set; }
    public int NormalCount { get; set; }
    public int AbnormalCount { get; set; }
    public int MissItem { get; set; }
    public int CheckCount { get; set; }
}

/// <summary>
/// Counters for a single device result, keyed by DeviceResultId; same counters as the
/// DeviceResultStatistics entity, without TenantId or the Result navigation.
/// </summary>
public class DeviceInspectResultStatisticsDto
{
    public Guid Id { get; set; }
    public Guid DeviceResultId { get; set; }
    public Guid DeviceId { get; set; }
    public Guid WorkResultIdentity { get; set; }
    public int InspectItemCount { get; set; }
    public int ExceptionInspectItemCount { get; set; }
    public int NoteCount { get; set; }
    public int ImgCount { get; set; }
}

/// <summary>
/// Same counters as the DeviceStatistics entity, with InspectCount added and no per-result key.
/// </summary>
public class DeviceStatisticsDto
{
    public Guid Id { get; set; }
    public Guid DeviceId { get; set; }
    public int InspectCount { get; set; }
    public int InspectItemCount { get; set; }
    public int ExceptionInspectItemCount { get; set; }
    public int NoteCount { get; set; }
    public int ImgCount { get; set; }
}

/// <summary>
/// Create payload for one device result; CompletedTime is nullable here but not on
/// DeviceInspectResultDto.
/// </summary>
public class DeviceInspectResultCreateDto
{
    public Guid WorkId { get; set; }
    public Guid? WorkflowId { get; set; }
    public Guid DeviceId { get; set; }
    public string DeviceName { get; set; }
    public int Status { get; set; }
    public string StatusName { get; set; }
    public Guid WorkResultIdentity { get; set; }
    public DateTime? CompletedTime { get; set; }
    public DateTime? UnlockTime { get; set; }
    public string UnlockProof { get; set; }
    public string Gps { get; set; }
    public string Remark { get; set; }
    public string RemarkImages { get; set; }
    public string ForwardTo { get; set; }
    /// <summary>
    /// No initializer, so this list is null unless the sender supplies it; a foreach over it throws
    /// on null.
    /// </summary>
    public List<InspectItemResultCreateDto> InspectItemResults { get; set; }
}

/// <summary>
/// Update payload; unlike the create payload it has no WorkId or DeviceName, and it can carry one
/// note through InspectResult.
/// </summary>
public class DeviceInspectResultUpdateDto
{
    public Guid DeviceId { get; set; }
    public int Status { get; set; }
    public string StatusName { get; set; }
    public Guid WorkResultIdentity { get; set; }
    public DateTime? UnlockTime { get; set; }
    public string UnlockProof { get; set; }
    public string Gps { get; set; }
    public CreateInspectResultDto InspectResult { get; set; }
    public List<InspectItemResultCreateDto> InspectItemResults { get; set; }
}

/// <summary>
/// Query input whose paging and sorting come from the base type (SkipCount, MaxResultCount,
/// Sorting); every filter is nullable, so a caller can leave it unset.
/// </summary>
public class GetDeviceInspectResultsInput : PagedAndSortedResultRequestDto
{
    public string Filter { get; set; }
    public Guid? WorkResultIdentity { get; set; }
    public Guid? WorkId { get; set; }
    public Guid? DeviceId { get; set; }
    public Guid? UserId { get; set; }
    public int? Status { get; set; }
    public ResultStatus? ResultStatus { get; set; }
    /// <summary>
    /// InspectTimeMin and InspectTimeMax bound an inspection time range, and each end is optional
    /// on its own.
    /// </summary>
    public DateTime? InspectTimeMin { get; set; }
    public DateTime? InspectTimeMax { get; set; }
}

/// <summary>
/// History window for one device; StartTime and EndTime are both optional.
/// </summary>
public class DeviceHistoryInput
{
    public Guid DeviceId { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
}

/// <summary>
/// Bundles a device result with its statistics and item results. This InspectItemResults list is
/// separate from Result.InspectItemResults, so the two can differ.
/// </summary>
public class DeviceResultWithDetailsDto
{
    public DeviceInspectResultDto Result { get; set; }
    public DeviceInspectResultStatisticsDto Statistics { get; set; }
    public List<InspectItemResultDto> InspectItemResults { get; set; } = new();
}

/// <summary>
/// Fields line up in order with the DeviceInspectDetail constructor, apart from the id and the
/// tenant, and add the list of item details.
/// </summary>
public class DeviceInspectDetailCreateDto
{
    public Guid AssetId { get; set; }
    public string AssetName { get; set; }
    public string AssetOption { get; set; }
    public Guid? AssetOptionGroupId { get; set; }
    public Guid? UserId { get; set; }
    public DateTime? StartTime { get; set; }
    /// <summary>
    /// CompanionUsersId is one string, not a list; any multi-user format is defined outside this
    /// type.
    /// </summary>
    public string CompanionUsersId { get; set; }
    public DateTime? FinishTime { get; set; }
    public string Remark { get; set; }
    public string RemarkImages { get; set; }
    public string ForwardTo { get; set; }
    public List<InspectItemDetailCreateDto> InspectItemDetails { get; set; }
}

/// <summary>
/// Matches the InspectItemDetail constructor parameters in order, apart from the id and the tenant.
/// The limits and Value are strings, so no numeric range is checked here.
/// </summary>
public class InspectItemDetailCreateDto
{
    public Guid? AssetId { get; set; }
    public Guid InspectItemId { get; set; }
    public string InspectItemName { get; set; }
    public string UnitName { get; set; }
    public string MaxLimit { get; set; }
    public string MinLimit { get; set; }
    public Guid? InspectGroupResultId { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public string Value { get; set; }
    public string Remark { get; set; }
    public string RemarkImages { get; set; }
    public string ForwardTo { get; set; }
    public string Importance { get; set; }
    public DateTime? InspectTime { get; set; }
}

/// <summary>
/// Read model for DeviceInspectDetail; SubmitTime has no matching property on that entity.
/// </summary>
public class DeviceInspectDetailDto : CreationAuditedEntityDto<Guid>
{
    public Guid? TenantId { get; set; }
    public Guid AssetId { get; set; }
    public string AssetName { get; set; }
    public string AssetOption { get; set; }
    public Guid? AssetOptionGroupId { get; set; }
    public Guid? UserId { get; set; }
    public DateTime? StartTime { get; set; }
    public string CompanionUsersId { get; set; }
    public DateTime? FinishTime { get; set; }
    public string Remark { get; set; }
    public string RemarkImages { get; set; }
    public string ForwardTo { get; set; }
    public DateTime SubmitTime { get; set; }
    public List<InspectItemDetailDto> InspectItemDetails { get; set; } = new();
}

/// <summary>
/// Reuses every field of the create payload and adds Id and TenantId, so any change to
/// InspectItemDetailCreateDto also changes this read shape.
/// </summary>
public class InspectItemDetailDto : InspectItemDetailCreateDto
{
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
}

/// <summary>
/// Declares only a batch create; one call takes device results for any number of devices.
/// </summary>
public interface IDeviceInspectResultAppService : IApplicationService
{
    Task CreateDeviceAndInspectItemAsync(List<DeviceInspectResultCreateDto> input);
}
