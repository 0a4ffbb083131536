/*
 * Transfer shapes for audits of work results. AuditCreatDto takes a list of WorkResultId, so one
 * payload can apply the same stars, department and remark to several results; the list starts
 * empty rather than null. AuditResultDto records one rating against a single WorkResultId with the
 * auditing user attached.
 */
using Jalrinix.AbpExtensions.Users;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.StandardWork.Exec.WorkAudits;

public class AuditResultDto : CreationAuditedEntityDto<Guid>
{
    public Guid WorkResultId { get; set; }
    public Guid UserId { get; set; }
    public int OnTimeStars { get; set; }
    public int TimeStars { get; set; }
    public int QualityStars { get; set; }
    public int InfoStars { get; set; }
    public int ComplexStars { get; set; }
    public string Department { get; set; }
    public string Remark { get; set; }
    public bool Comprehensive { get; set; }
    public UserDto UserData { get; set; }
}

public class AuditCreatDto
{
    public List<Guid> WorkResultId { get; set; } = new();
    public int OnTimeStars { get; set; }
    public int TimeStars { get; set; }
    public int QualityStars { get; set; }
    public int InfoStars { get; set; }
    public int ComplexStars { get; set; }
    public string Department { get; set; }
    public string Remark { get; set; }
}

/// <summary>
/// Generic audit decision keyed by BusinessId, with the outcome as a raw int.
/// </summary>
public class MultiAuditDto
{
    public Guid BusinessId { get; set; }
    public int Result { get; set; }
    public string Remark { get; set; }
}

public class WorkAuditorWithResult
{
    public UserDto Auditor { get; set; }
    public AuditResultDto AuditResult { get; set; }
}

public interface IWorkAuditAppService : IApplicationService
{
}
