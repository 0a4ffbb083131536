/*
 * Lets auditors record audits of completed work results, and reads those audits back.
 * `AuditWorkResultAsync` checks each listed result through `WorkAuditHelper`: the caller must be
 * an auditor of its work, its status must be Complated or Pass, and the caller must not have
 * audited it yet. It then saves a star-rated `WorkAudit` and moves the result to Pass once every
 * auditor has audited. `MultiAuditWorkResultAsync` sets the status directly from a numeric
 * decision. The read methods turn audits into `AuditResultDto` through `MapDto`, which also
 * attaches the auditor's user data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.AbpExtensions.ErrorCodes;
using Jalrinix.AbpExtensions.Users;
using Jalrinix.AbpExtensions.Users.Mapping;
using Jalrinix.StandardWork.Exec.WorkResults;
using Jalrinix.StandardWork.WorkDesign.Works;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Threading;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Jalrinix.StandardWork.Exec.WorkAudits;

/// <summary>
/// The class-level attribute requires an authenticated user for every method; the two audit-writing
/// methods also require the Audit permission.
/// </summary>
[Authorize]
public class WorkAuditAppService : ExecAppService, IWorkAuditAppService
{
    private readonly IWorkResultRepository _workResultRepository;
    private readonly IWorkAuditRepository _workAuditRepository;
    private readonly IWorkRepository _workRepository;
    private readonly IWorkAuditManager _workAuditManager;
    protected WorkAuditHelper WorkAuditHelper { get; }
    public IUserMapper UserMapper { get; set; }

    public WorkAuditAppService(IWorkResultRepository workResultRepository, IWorkAuditRepository workAuditRepository,
        IWorkRepository workRepository, WorkAuditHelper workAuditHelper,IWorkAuditManager workAuditManager)
    {
        _workResultRepository = workResultRepository;
        _workAuditRepository = workAuditRepository;
        _workRepository = workRepository;
        WorkAuditHelper = workAuditHelper;
        _workAuditManager = workAuditManager;
    }

    /// <summary>
    /// 整体计划审核
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    [Authorize("WorkDesignWorkExec.Audit")]
    public async Task MultiAuditWorkResultAsync(MultiAuditDto input)
    {
        var workResult = await _workResultRepository.GetAsync(input.BusinessId);
        // Decision codes: 1 gives Pass, 2 Refuse and 3 Return. Any other value leaves the status
        // unchanged, but an audit record is still created.
        if (input.Result == 1)
        {
            workResult.SetStatus(WorkflowStatus.Pass);
        }

        if (input.Result == 2)
        {
            workResult.SetStatus(WorkflowStatus.Refuse);
        }

        if (input.Result == 3)
        {
            workResult.SetStatus(WorkflowStatus.Return);
        }

        // The audit records the caller and the remark, with all five star ratings set to 0 and no
        // department.
        var audit = new WorkAudit(GuidGenerator.Create(), workResult.Id, CurrentUser.GetId(), 0, 0, 0, 0, 0, null,
            input.Remark,CurrentTenant.Id);
        await _workAuditManager.CreateAsync(audit);
        await _workResultRepository.UpdateAsync(workResult);
    }
    
    
    /// <summary>
    /// 审核
    /// </summary>
    [Authorize("WorkDesignWorkExec.Audit")]
    [UnitOfWork]
    public async Task<List<AuditResultDto>> AuditWorkResultAsync(AuditCreatDto input)
    {
        // This is a separate unit of work, completed only after the loop. An exception before
        // `CompleteAsync` leaves it uncompleted, so none of the audits from this call are
        // committed.
        using var uow = UnitOfWorkManager.Begin();
        var auditor = CurrentUser.GetId();
        // An empty id list is rejected with the same error code used for a duplicate audit.
        if (!input.WorkResultId.Any())
        {
            throw new JalrizoUserFriendlyException(ErrorDescriber.WorkAudit);
        }

        var list = new List<WorkAudit>();
        if (input.WorkResultId.Any())
        {
            foreach (var id in input.WorkResultId)
            {
                // Throws unless the caller is one of the auditors of the result's work; a missing
                // result or work also fails here.
                await WorkAuditHelper.CheckAuditorAsync(id, auditor);
                var workResult = await _workResultRepository.GetAsync(id);
                var workAudits = await  _workAuditRepository.GetbyAuditorAsync(id,auditor);
                // Pass is accepted alongside Complated, so auditors who have not yet audited can
                // still do so after the result reaches Pass.
                if (workResult.WorkExecStatus != WorkflowStatus.Complated &&
                    workResult.WorkExecStatus != WorkflowStatus.Pass)
                {
                    throw new JalrizoUserFriendlyException(ErrorDescriber.WorkNotComplated);
                }

                // A non-null result means this auditor already has an audit for this work result,
                // so a second one is refused.
                if (workAudits is not null)
                {
                    throw new JalrizoUserFriendlyException(ErrorDescriber.WorkAudit);
                }

                var workAudit = new WorkAudit(GuidGenerator.Create(), id, auditor, input.OnTimeStars, input.TimeStars,
                    input.QualityStars, input.InfoStars, input.ComplexStars, input.Department, input.Remark,CurrentUser.TenantId);
                list.Add(await _workAuditManager.CreateAsync(workAudit));
                // Flushing here writes the new audit before completion is checked.
                await uow.SaveChangesAsync();
                // The current auditor is passed as `excludeUser`, so they count as done. Example:
                // auditors A and B, with A already audited and B auditing now, gives true and the
                // status becomes Pass.
                var isCompleteAudit = await WorkAuditHelper.IsAuditCompletedAsync(id, auditor);

                if (isCompleteAudit)
                {
                    workResult.SetStatus(WorkflowStatus.Pass);
                }
                Logger.LogInformation("审核结果："+workResult.WorkExecStatus.ToString());

                await _workResultRepository.UpdateAsync(workResult);
            }
        }

        await uow.CompleteAsync();

        // DTOs are built after the unit of work completes, from the audits returned by
        // `CreateAsync`.
        return list.Select(x =>
        {
            return MapDto(x);
        }).ToList();
    }

    public async Task<List<AuditResultDto>> GetAuditResultByWorkResultId(Guid workResultId)
    {
        var workAudits = await _workAuditRepository.GetbyWorkResultAsync(workResultId);

        return workAudits.Select(x =>
        {
            return MapDto(x);
        }).ToList();
    }

    public async Task<IList<AuditResultDto>> GetListAuditResultAsync(params Guid[] ids)
    {
        // The ids are passed on as they are; `MapDto` throws if any returned entry is null.
        var workAudits = await _workAuditRepository.GetListbyIds(ids);
        return  workAudits.Select(x =>
        {
            return MapDto(x);
        }).ToList();
    }

    private AuditResultDto MapDto(WorkAudit workAudit)
    {
        // A null audit becomes a user-friendly `AutoMapIsNull` error rather than a mapping
        // failure.
        if (workAudit is null)
        {
            throw new JalrizoUserFriendlyException(ErrorDescriber.AutoMapIsNull);
        }

        var dto = ObjectMapper.Map<WorkAudit, AuditResultDto>(workAudit);
        // User data is fetched by blocking on the async lookup, one lookup per audit mapped.
        dto.UserData = AsyncHelper.RunSync(() => UserMapper.MapByIdAsync(workAudit.UserId));
        return dto;
    }

    /// <summary>
    /// 获取执行审核结果
    /// </summary>
    /// <param name="workResultId"></param>
    /// <returns></returns>
    public async Task<ListResultDto<WorkAuditorWithResult>> GetWorkResultAuditInfoAsync(Guid workResultId)
    {
        // If the work result or its work is missing, an empty list is returned rather than an
        // error.
        var workResult = await _workResultRepository.FindAsync(workResultId);
        if (workResult is null)
        {
            return new ListResultDto<WorkAuditorWithResult>();
        }

        var work = await _workRepository.FindAsync(workResult.WorkId);
        if (work is null)
        {
            return new ListResultDto<WorkAuditorWithResult>();
        }

        // The Auditors collection is loaded explicitly before it is read.
        await _workRepository.EnsureCollectionLoadedAsync(work, x => x.Auditors);
        var userIds = work.Auditors.Select(x => x.UserId).ToList();

        //审核人
        var users = await UserMapper.MapByIdsAsync(userIds.ToArray());
        //具体的审核结果
        var result = users.Select(x =>
        {
            return new WorkAuditorWithResult()
            {
                Auditor = x
            };
        }).ToList();

        // These audits are mapped without `MapDto`, so they carry no `UserData`.
        var workAudits = await _workAuditRepository.GetbyWorkResultAsync(workResultId);
        var auditResult = ObjectMapper.Map<List<WorkAudit>, List<AuditResultDto>>(workAudits.ToList());

        foreach (var item in result)
        {
            // Each auditor is matched to the first audit with their user id. Auditors who have not
            // audited keep a null `AuditResult`.
            item.AuditResult = auditResult.FirstOrDefault(x => x.UserId == item.Auditor.Id);
        }

        // The first comprehensive audit, if any, is appended as an extra entry with a null
        // Auditor. The list can therefore hold one more entry than there are auditors.
        var comprehensiveResult = auditResult.FirstOrDefault(x => x.Comprehensive);

        if (comprehensiveResult is not null)
        {
            result.Add(new WorkAuditorWithResult
            {
                Auditor = null,
                AuditResult = comprehensiveResult
            });
        }

        return new ListResultDto<WorkAuditorWithResult>(result);
    }
}
