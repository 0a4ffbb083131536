/*
 * Registers AutoMapper maps that turn execution-side entities and statistics objects into DTOs,
 * plus one DTO-to-event map and one entity-to-STO map. The maps are declared once in the
 * constructor. The mapper built from this profile then copies same-named members. Each Ignore()
 * marks a destination member that the mapping leaves unset, so code that uses the mapped DTO has
 * to fill it afterwards.
 */
using Jalrinix.StandardWork.Exec.Device;
using Jalrinix.StandardWork.Exec.DeviceInspectResults;
using Jalrinix.StandardWork.Exec.DeviceInspectResults.Dto;
using Jalrinix.StandardWork.Exec.InspectItem;
using Jalrinix.StandardWork.Exec.InspectItemResults;
using Jalrinix.StandardWork.Exec.Result;
using Jalrinix.StandardWork.Exec.Statistics;
using Jalrinix.StandardWork.WorkDesign.TaskGroups;
using Jalrinix.StandardWork.WorkDesign.Tasks;
using AutoMapper;
using Jalrinix.AbpExtensions.Users;
using Jalrinix.StandardWork.Exec.InspectResults;
using Jalrinix.StandardWork.Exec.WorkAudits;
using Jalrinix.StandardWork.Exec.WorkResults;
using Volo.Abp.AutoMapper;

namespace Jalrinix.StandardWork.Exec;

public class ExecApplicationAutoMapperProfile : Profile
{
    /// <summary>
    /// The maps have no required order. Without the Ignore calls, a validated configuration would
    /// flag these destination members as unmapped.
    /// </summary>
    public ExecApplicationAutoMapperProfile()
    {
        /* You can configure your AutoMapper mapping configuration here.
         * Alternatively, you can split your mapping configurations
         * into multiple profile classes for a better organization. */
        CreateMap<DeviceInspectResult, DeviceInspectResultDto>()
            .ForMember(x => x.DeviceInspectResultStatisticsDto, x => x.Ignore())
            .ForMember(x => x.DeviceStatisticsDto, x => x.Ignore())
            .ForMember(x => x.InspectItemResults, x => x.Ignore())
            .ForMember(x => x.ImgCount, x => x.Ignore())
            .ForMember(x => x.NoteCount, x => x.Ignore())
            .ForMember(x => x.InspectItemCount, x => x.Ignore())
            .ForMember(x => x.NormalCount, x => x.Ignore())
            .ForMember(x => x.AbnormalCount, x => x.Ignore())
            .ForMember(x => x.MissItem, x => x.Ignore())
            .ForMember(x => x.CheckCount, x => x.Ignore())
            .Ignore(x => x.TaskGroup);

        // WorkTask and HasNode are ignored, so every mapped InspectItemResultDto leaves them at
        // their defaults until something else sets them.
        CreateMap<InspectItemResult, InspectItemResultDto>()
            .Ignore(x => x.WorkTask)
            .Ignore(x => x.HasNode);
        // Most members ignored here are counts, names and display values that do not come from
        // WorkResult's own fields. A WorkResultDto straight from this map therefore holds only the
        // copied entity fields.
        CreateMap<WorkResult, WorkResultDto>()
            .ForMember(x => x.Statistics, x => x.Ignore())
            .ForMember(x => x.ExecUsers, x => x.Ignore())
            .ForMember(x => x.Designer, x => x.Ignore())
            .ForMember(x => x.AuditResultDto, x => x.Ignore())
            .ForMember(x => x.AuditRecords, x => x.Ignore())
            .ForMember(x => x.DeviceCount, x => x.Ignore())
            .ForMember(x => x.NormalDevice, x => x.Ignore())
            .ForMember(x => x.AbnormalDevice, x => x.Ignore())
            .ForMember(x => x.MissDevice, x => x.Ignore())
            .ForMember(x => x.ItemCount, x => x.Ignore())
            .ForMember(x => x.NormalItem, x => x.Ignore())
            .ForMember(x => x.AbnormalItem, x => x.Ignore())
            .ForMember(x => x.MissItem, x => x.Ignore())
            .ForMember(x => x.CheckItem, x => x.Ignore())
            .ForMember(x => x.ImgCount, x => x.Ignore())
            .ForMember(x => x.NoteCount, x => x.Ignore())
            .Ignore(x => x.WorkName)
            .Ignore(x => x.ComplexStars)
            .Ignore(x => x.ExecUserNames)
            .Ignore(x => x.StatusDisplay)
            .Ignore(x => x.HighestPonderance)
            .Ignore(x => x.TotalHours)
            .Ignore(x => x.StopedDeviceCount);

        //派发工作配置
        CreateMap<WorkResultDto, WorkResultEto>();

        // Uses the default member matching only, which means every destination member must match a
        // source member by name.
        CreateMap<WorkResultStatistics, WorkResultStatisticsDto>();

        // UserData is ignored, so the audit DTO carries no user information after mapping.
        CreateMap<WorkAudit, AuditResultDto>()
            .ForMember(x => x.UserData, x => x.Ignore());

        CreateMap<InspectResult, InspectResultDto>()
            .ForMember(x => x.CopyToUsers, x => x.Ignore())
            .ForMember(x => x.FileTokens, x => x.Ignore())
            .ForMember(x => x.User, x => x.Ignore());

        CreateMap<DeviceResultStatistics, DeviceInspectResultStatisticsDto>();
        // The DTO type is qualified with the DeviceInspectResults namespace so that this
        // particular DeviceStatisticsDto is the target.
        CreateMap<DeviceStatistics, DeviceInspectResults.DeviceStatisticsDto>();
        CreateMap<InspectItemDetail, InspectItemDetailDto>();
        // InspectItemDetails and SubmitTime stay at their defaults after mapping.
        CreateMap<DeviceInspectDetail, DeviceInspectDetailDto>()
            .ForMember(x => x.InspectItemDetails, o => o.Ignore())
            .ForMember(x => x.SubmitTime, o => o.Ignore());
        // MemberList.Source switches validation to source members, so destination members with no
        // counterpart are allowed here; the next map works the same way.
        CreateMap<DeviceResultWithDetails, DeviceResultWithDetailsDto>(MemberList.Source);
        CreateMap<WorkResultWithDetails, WorkResultWithDetailsDto>(MemberList.Source);

        // ExecUsers is left unset, as in the WorkResult map above.
        CreateMap<WorkResultWithStatistic, WorkResultWithStatisticDto>()
            .ForMember(x => x.ExecUsers, x => x.Ignore());

        CreateMap<InspectItemResultRecord, InspectItemResultRecordDto>();
        // DeviceResultStatistics also maps to DeviceInspectResultStatisticsDto above; the
        // destination type chosen at the call site decides which map applies.
        CreateMap<DeviceResultStatistics, DeviceResultStatisticsDto>();
        CreateMap<WorkResult, WorkResultSto>();
    }
}
