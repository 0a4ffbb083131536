/*
 * Extends per-result statistics with the device result they describe and defines query inputs.
 * GetLastestInput defaults ResultCount to 30 when omitted, and GetDeviceResultStatisticsInput
 * requires Begin and End because neither is nullable.
 */
using Volo.Abp.Application.Services;

namespace Jalrinix.StandardWork.Exec.DeviceInspectResults.Dto;

public class DeviceResultStatisticsDto : DeviceInspectResultStatisticsDto
{
    public DeviceInspectResultDto Result { get; set; }
}

public class GetLastestInput
{
    public Guid? WorkResultIdentity { get; set; }
    public Guid[] DeviceIds { get; set; }
    public DateTime? Begin { get; set; }
    public int ResultCount { get; set; } = 30;
}

public class GetDeviceResultStatisticsInput
{
    public DateTime Begin { get; set; }
    public DateTime End { get; set; }
    public Guid? DeviceId { get; set; }
}

public interface IDeviceResultStatisticsAppService : IApplicationService
{
}
