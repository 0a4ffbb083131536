/*
 * Answers auditor questions about a work result by going from the result to its work and then to
 * that work's Auditors collection, which is loaded explicitly. `IsAuditorAsync` tests whether a
 * user belongs to that collection, and `CheckAuditorAsync` turns a false answer into an exception.
 * `IsAuditCompletedAsync` compares the configured auditors with the users who have audit records.
 * A missing result or work makes every check answer false.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.AbpExtensions.ErrorCodes;
using Jalrinix.StandardWork.Exec.WorkResults;
using Jalrinix.StandardWork.WorkDesign.Works;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.StandardWork.Exec.WorkAudits;

public class WorkAuditHelper : ITransientDependency
{
    private readonly IWorkRepository _workRepository;
    private readonly IWorkResultRepository _workResultRepository;
    private readonly IWorkAuditRepository _workAuditRepository;
    /// <summary>
    /// `CheckAuditorAsync` reads its error code from this property, so it must be set before that
    /// method runs.
    /// </summary>
    public ExecErrorDescriber ErrorDescriber { get; set; }

    public WorkAuditHelper(IWorkRepository workRepository, IWorkResultRepository workResultRepository,
        IWorkAuditRepository workAuditRepository)
    {
        _workRepository = workRepository;
        _workResultRepository = workResultRepository;
        _workAuditRepository = workAuditRepository;
    }
    

    /// <summary>
    /// 判断是否为指定的审核人
    /// </summary>
    /// <param name="workResultId"></param>
    /// <param name="userId"></param>
    /// <returns></returns>
    public async Task<bool> IsAuditorAsync(Guid workResultId, Guid userId)
    {
        // A missing work result or work counts as "not an auditor", not as an error.
        var workResult = await _workResultRepository.FindAsync(workResultId);
        if (workResult is null)
        {
            return false;
        }

        var work = await _workRepository.FindAsync(workResult.WorkId);
        if (work is null)
        {
            return false;
        }

        await _workRepository.EnsureCollectionLoadedAsync(work, x => x.Auditors);

        var userIds = work.Auditors.Select(x => x.UserId).ToList();
        return userIds.Contains(userId);
    }

    public async Task CheckAuditorAsync(Guid workResultId, Guid userId)
    {
        var isAuditor = await IsAuditorAsync(workResultId, userId);

        // A false answer here also covers a work result or work that does not exist.
        if (!isAuditor)
        {
            throw new JalrizoUserFriendlyException(ErrorDescriber.CurrentUserNotIsAuditor);
        }
    }
    
    

    /// <summary>
    /// 判断审核是否已完成
    /// </summary>
    /// <param name="workResultId"></param>
    /// <param name="excludeUser">除去指定的审核人，使用这种情况主要用于已经在数据库记录审核人的情形</param>
    /// <returns></returns>
    public async Task<bool> IsAuditCompletedAsync(Guid workResultId, Guid? excludeUser = null)
    {
        // A missing result or work counts as not completed, so callers do not move the status to
        // Pass.
        var workResult = await _workResultRepository.FindAsync(workResultId);
        if (workResult is null)
        {
            return false;
        }

        var work = await _workRepository.FindAsync(workResult.WorkId);
        if (work is null)
        {
            return false;
        }

        await _workRepository.EnsureCollectionLoadedAsync(work, x => x.Auditors);

        var auditUserIdList = work.Auditors.Select(x => x.UserId).ToList();



        var workAudits = await _workAuditRepository.GetbyWorkResultAsync(workResultId);
        // Holds every user who already has an audit for this result, comprehensive audits
        // included.
        var auditResultUserIdList = workAudits.Select(x => x.UserId).ToList();

        // Example: auditors A, B and C, an audit only from A, and excludeUser = B gives false
        // because C is missing. Once C has an audit as well, the answer is true.
        if (excludeUser.HasValue)
        {
            //需要设置的审核状态未除去指定的审核人
            return auditUserIdList.All(x => x == excludeUser.Value || auditResultUserIdList.Contains(x));
        }

        // If the work has no auditors, `All` over the empty list returns true, so the audit counts
        // as completed.
        return auditUserIdList.All(x => auditResultUserIdList.Contains(x));
    }
}
