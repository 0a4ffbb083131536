/*
 * Star-rating audits of a work run, with a repository for lookups by auditor, run or Id list and a
 * manager that inserts new audits.
 */
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.StandardWork.Exec.WorkAudits;

public class WorkAudit : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public Guid WorkResultId { get; protected set; }
    public Guid UserId { get; protected set; }
    /// <summary>
    /// The five star fields are plain ints, and the constructor applies no range check to them.
    /// </summary>
    public int OnTimeStars { get; protected set; }
    public int TimeStars { get; protected set; }
    public int QualityStars { get; protected set; }
    public int InfoStars { get; protected set; }
    public int ComplexStars { get; protected set; }
    public string Department { get; protected set; }
    public string Remark { get; protected set; }
    public bool Comprehensive { get; protected set; }

    protected WorkAudit()
    {
    }

    public WorkAudit(Guid id, Guid workResultId, Guid userId, int onTimeStars, int timeStars, int qualityStars, int infoStars, int complexStars,
        string department, string remark, Guid? tenantId) : base(id)
    {
        WorkResultId = workResultId;
        UserId = userId;
        OnTimeStars = onTimeStars;
        TimeStars = timeStars;
        QualityStars = qualityStars;
        InfoStars = infoStars;
        ComplexStars = complexStars;
        Department = department;
        Remark = remark;
        TenantId = tenantId;
        // True only when the five star values sum to zero and no department is given. Since the
        // test uses the sum, 2 and -2 with no department also give true, while all zeros with a
        // department give false.
        Comprehensive = onTimeStars + timeStars + qualityStars + infoStars + complexStars == 0 && department == null;
    }
}

public interface IWorkAuditRepository : IRepository<WorkAudit, Guid>
{
    /// <summary>
    /// Looks up one audit by run Id and auditor user Id.
    /// </summary>
    Task<WorkAudit> GetbyAuditorAsync(Guid workResultId, Guid auditor);

    Task<List<WorkAudit>> GetbyWorkResultAsync(Guid workResultId);

    Task<List<WorkAudit>> GetListbyIds(Guid[] ids);
}

public interface IWorkAuditManager
{
    Task<WorkAudit> CreateAsync(WorkAudit workAudit);
}

public class WorkAuditManager : IWorkAuditManager, ITransientDependency
{
    private readonly IWorkAuditRepository _workAuditRepository;

    public WorkAuditManager(IWorkAuditRepository workAuditRepository)
    {
        _workAuditRepository = workAuditRepository;
    }

    /// <summary>
    /// Inserts without autoSave, so the audit is stored when the surrounding unit of work
    /// completes.
    /// </summary>
    public Task<WorkAudit> CreateAsync(WorkAudit workAudit) => _workAuditRepository.InsertAsync(workAudit);
}
