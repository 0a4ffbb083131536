/*
 * Background job that submits a work result for audit through the workflow module. Under the job's
 * tenant it reloads the result and its work, and only acts when the "StandardWork.Audit" workflow
 * setting exists and is enabled. It then restarts the result's existing workflow instance or
 * creates one from the work's default definition. Finally it moves the result to
 * WaitForExecutionAudit and saves it when the unit of work completes.
 */
using Jalrinix.StandardWork.WorkDesign.Works;
using Jalrinix.Workflow.WorkflowInstances;
using Microsoft.Extensions.Logging;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Jalrinix.StandardWork.Exec.WorkResults.Jobs;



public class WorkResultWorkFlowJobs : AsyncBackgroundJob<WorkResultWorkFlowJobsArgs>, ITransientDependency
{
    private readonly Jalrinix.Workflow.Workflows.IWorkflowSettingAppService _workflowSettingAppService;
    private readonly Jalrinix.Workflow.Workflows.IWorkflowInstanceAppService _workflowInstanceAppService;
    private readonly IWorkResultRepository _workResultRepository;
    private readonly IWorkRepository _workRepository;

    public ICurrentTenant CurrentTenant { get; set; }
    protected IUnitOfWorkManager UnitOfWorkManager { get; }

    public WorkResultWorkFlowJobs(IWorkRepository works, IWorkResultRepository workResults, Jalrinix.Workflow.Workflows.IWorkflowSettingAppService workflowSettingAppService, Jalrinix.Workflow.Workflows.IWorkflowInstanceAppService workflowInstanceAppService, IUnitOfWorkManager unitOfWorkManager)
    {
        _workResultRepository = workResults;
        _workRepository = works;
        _workflowSettingAppService = workflowSettingAppService;
        UnitOfWorkManager = unitOfWorkManager;
        _workflowInstanceAppService = workflowInstanceAppService;
    }

    public override async Task ExecuteAsync(WorkResultWorkFlowJobsArgs args)
    {
        using var uow = UnitOfWorkManager.Begin();
        using (CurrentTenant.Change(args.TenantId))
        {
            var workResult = await _workResultRepository.FindAsync(args.WorkResultId);
            if (workResult == null)
            {
                Logger.LogWarning($"WorkResultWorkFlowJobs:没有找到作业结果：{args.WorkResultId}");
                return;
            }
            var work = await _workRepository.FindAsync(workResult.WorkId);
            if (work == null)
            {
                Logger.LogWarning($"WorkResultWorkFlowJobs:没有找到作业：{workResult.WorkId}");
                return;
            }
            // The property pattern is false for a null setting as well as a disabled one; either
            // way the job leaves the result untouched and still completes the unit of work.
            if (await _workflowSettingAppService.GetSettingByBusinessCodeAsync("StandardWork.Audit") is
                { IsEnabled: true })
            {
                // This check also guards the restart branch, so even a result that holds an
                // instance is not resubmitted when the work has no default definition.
                if (!work.WorkflowDefinitionId.HasValue)
                {
                    Logger.LogWarning($"该作业[{work.Title}][WorkId:{work.Id}]未配置默认流程！");
                    return;
                }
                // A result that already holds an instance id restarts that instance instead of
                // creating a second one.
                if (workResult.WorkflowInstanceId.HasValue)
                {
                    await _workflowInstanceAppService.RestartAsync(new RestartWorkflowInstanceDto()
                    {
                        BusinessCode = "StandardWork.Audit",
                        BusinessDataId = workResult.Id,
                        OrganizationUnitId = work.OrganizationUnitId,
                        Title = work.Title,
                        WorkflowInstanceId = workResult.WorkflowInstanceId.Value
                    });
                }
                else
                {
                    var res = await _workflowInstanceAppService.CreateAsync(new CreateWorkflowInstanceDto()
                    {
                        BusinessCode = "StandardWork.Audit",
                        BusinessDataId = workResult.Id,
                        OrganizationUnitId = work.OrganizationUnitId,
                        Title = work.Title,
                        WorkflowDefinitionId = work.WorkflowDefinitionId.Value,
                        ExtraProperties = new Dictionary<string, string>()
                        {
                            { "标题", work.Title }
                        }
                    });
                    // Storing the new instance id is what routes a later run of this job into the
                    // restart branch.
                    workResult.WorkflowInstanceId = res.Id;
                }
                //将结果状态扭转到正在审核中
                workResult.SetStatus(WorkflowStatus.WaitForExecutionAudit);

                // Passing false for autoSave defers the write to uow.CompleteAsync below.
                await _workResultRepository.UpdateAsync(workResult, false);
            }
        }
        await uow.CompleteAsync();
    }
}

/// <summary>
/// A null TenantId runs the job in the host context.
/// </summary>
public class WorkResultWorkFlowJobsArgs
{
    public Guid? TenantId { get; set; }

    public Guid WorkResultId { get; set; }
}
