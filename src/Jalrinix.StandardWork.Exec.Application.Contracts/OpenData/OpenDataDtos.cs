/*
 * Shapes for device and item statistics and for result queries. GetWorkResultsInput here shares
 * its name with the one in the WorkResults namespace but has different fields, so a file importing
 * both namespaces must qualify it. StatisticType is a plain int whose values are not defined in
 * this file.
 */
using Jalrinix.StandardWork.Exec.WorkResults;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.StandardWork.Exec.OpenData;

/// <summary>
/// Duration is a double with no unit stated here.
/// </summary>
public class DeviceStatisticHistoryDto
{
    public int CheckTimes { get; set; }
    public int InspectItemCount { get; set; }
    public int ExceptionalInspectItemCount { get; set; }
    public double Duration { get; set; }
}

public class InspectItemResultStatisticRequestDto
{
    public Guid DeviceId { get; set; }
}

public class InspectItemResultStatisticDto
{
    public string InspectItemName { get; set; }
    public string Result { get; set; }
    public string Status { get; set; }
    public DateTime InspectTime { get; set; }
    public string ExecUsers { get; set; }
    public bool IsAbnormal { get; set; }
    public string ImportanceLevel { get; set; }
}

public class GetWorkResultStatisticsRequestDto
{
    public int StatisticType { get; set; }
}

public class WorkResultStatisticsDistoryDto
{
    public int DeviceCount { get; set; }
    public int ExceptionalDeviceCount { get; set; }
    public int InspectItemCount { get; set; }
    public int ExceptionalInspectItemCount { get; set; }
    public double Duration { get; set; }
}

/// <summary>
/// Paged without sorting; time bounds come in min/max pairs for complete time and inspect time.
/// DeviceIds is null unless given, and every other filter is nullable or a string.
/// </summary>
public class GetWorkResultsInput : PagedResultRequestDto
{
    public string Filter { get; set; }
    public DateTime? MinCompleteTime { get; set; }
    public DateTime? MaxCompleteTime { get; set; }
    public DateTime? MinInspectTime { get; set; }
    public DateTime? MaxInspectTime { get; set; }
    public Guid? WorkId { get; set; }
    public Guid? UserId { get; set; }
    public List<Guid> DeviceIds { get; set; }
    public bool? IsAbnormal { get; set; }
    public string ImportanceLevel { get; set; }
    public WorkflowStatus? WorkflowStatus { get; set; }
    public Guid? InspectItemId { get; set; }
    public bool? Exception { get; set; }
    public Guid? OriganizationUnitId { get; set; }
    public string OrganizationName { get; set; }
}

public interface IOpenDataAppService : IApplicationService
{
}
