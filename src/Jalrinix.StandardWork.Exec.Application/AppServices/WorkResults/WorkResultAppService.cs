/*
 * Records, reads, exports and pushes work execution results. CreateAsync opens its own
 * non-transactional unit of work. Inside it, it inserts a WorkResult, or updates the one whose
 * client identifier matches, and stores an optional work-level note and any device and
 * inspect-item results. Once that scope completes, it queues background jobs. Single reads go
 * through IWorkResultProvider. List, history and Excel exports map each entity with
 * MapWorkResultAsync, which merges the stored statistics row with counts taken from the
 * inspect-item results. Two tenant settings for event pushing are kept as "true"/"false" strings.
 * PushAsync logs who pushed a result and queues an event job keyed by the result identifier.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.AbpExtensions;
using Jalrinix.AbpExtensions.Dtos;
using Jalrinix.AbpExtensions.EpPlus;
using Jalrinix.AbpExtensions.ErrorCodes;
using Jalrinix.AbpExtensions.Users;
using Jalrinix.NotificationManagement.Notifications;
using Jalrinix.StandardWork.Exec.DeviceInspectResults;
using Jalrinix.StandardWork.Exec.InspectItem;
using Jalrinix.StandardWork.Exec.InspectResults;
using Jalrinix.StandardWork.Exec.Result;
using Jalrinix.StandardWork.Exec.Statistics;
using Jalrinix.StandardWork.Exec.WorkAudits;
using Jalrinix.StandardWork.Exec.WorkResults;
using Jalrinix.StandardWork.Exec.WorkResults.Jobs;
using Jalrinix.StandardWork.Exec.WorkResultsEvent;
using Jalrinix.StandardWork.WorkDesign.TaskGroups;
using Jalrinix.StandardWork.WorkDesign.Works;
using Jalrinix.StandardWork.WorkDesign.Tasks;
using Jalrinix.Utility;
using Jalrinix.Workflow.Workflows;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Caching;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.EventBus.Local;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.SettingManagement;
using Volo.Abp.Threading;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Jalrinix.StandardWork.Exec.AppServices.WorkResults
{
    /// <summary>
    /// 作业结果服务
    /// </summary>
    public class WorkResultAppService : ExecAppService, IWorkResultAppService
    {
        private readonly IWorkResultRepository _workResultRepository;
        private readonly IInspectResultAppService _inspectResultAppService;
        private readonly IDeviceInspectResultAppService _deviceInspectResultAppService;
        private readonly IWorkResultStatisticsRepository _workResultStatisticsRepository;
        private readonly IWorkAuditRepository _workAuditRepository;
        private readonly IInspectItemResultRepository _inspectItemResultRepository;
        private readonly IInspectResultRepository _inspectResultRepository;
        private readonly IDeviceInspectResultRepository _deviceInspectResultRepository;
        private readonly IWorkTaskGroupRepository _workTaskGroupRepository;
        private readonly IWorkRepository _workRepository;
        private readonly IWorkTaskRepository _workTaskRepository;
        /// <summary>
        /// Read-only repository used by GetWorkResultDetailsAsync to build the detail DTO that is
        /// then cached.
        /// </summary>
        private readonly IWorkResultReadOnlyRepository _workResultReadOnlyRepository;
        private readonly IWorkflowSettingAppService _workflowSettingAppService;
        private readonly IWorkflowInstanceAppService _workflowInstanceAppService;
        private readonly IBackgroundJobManager _backgroundJobManager;
        /// <summary>
        /// Serves the single-result reads in GetAsync and GetByResultIdentifierAsync, so those
        /// endpoints skip MapWorkResultAsync.
        /// </summary>
        private readonly IWorkResultProvider _workResultProvider;
        private readonly IDataFilter _dataFilter;
        private readonly WorkResultNotifier _workResultNotifier;
        private readonly IWorkResultEventPushRecordRepository _workResultEventPushRecords;

        /// <summary>
        /// Detail DTOs keyed by the result identifier string; each entry expires 15 seconds after
        /// it is added.
        /// </summary>
        protected IDistributedCache<WorkResultWithDetailsDto> WorkResultDetailsCache { get; }
        protected IDistributedCache<WorkResultDto> DistributedCache { get; }
        protected IDistributedEventBus DistributedEventBus { get; }
        /// <summary>
        /// Holds the two tenant-level event push flags read by GetWorkResultSettingAsync and
        /// written by WorkResultSettingAsync.
        /// </summary>
        protected ISettingManager SettingManager { get; private set; }
        /// <summary>
        /// Property-injected; WorkResultExportExcelAsync calls it directly, so it must be set
        /// before that export runs.
        /// </summary>
        public IEpPlusExcelExporter EpPlusExcelExporter { get; set; }

        /// <summary>
        /// All dependencies are constructor-injected. The details cache arrives as distributedCache
        /// and is stored in WorkResultDetailsCache, while workResultDtoCache is stored in
        /// DistributedCache, so keep that pairing straight when reordering parameters.
        /// </summary>
        public WorkResultAppService(IWorkResultRepository workResultRepository,
            IInspectResultAppService inspectResultAppService,
            IDeviceInspectResultAppService deviceInspectResultAppService,
            IWorkResultStatisticsRepository workResultStatisticsRepository,
            IInspectResultRepository inspectResultRepository,
            IInspectItemResultRepository inspectItemResultRepository,
            IWorkRepository workRepository,
            IDeviceInspectResultRepository deviceInspectResultRepository,
            IWorkTaskGroupRepository workTaskGroupRepository,
            IWorkTaskRepository workTaskRepository,
            IDistributedEventBus distributedEventBus,
            IWorkAuditRepository workAuditRepository,
            IWorkResultReadOnlyRepository workResultReadOnlyRepository,
            IDistributedCache<WorkResultWithDetailsDto> distributedCache,
            IDistributedCache<WorkResultDto> workResultDtoCache,
            IBackgroundJobManager backgroundJobManager, 
            ISettingManager settingManager,
            IWorkResultProvider workResultProvider, 
            IDataFilter dataFilter,
            IWorkResultEventPushRecordRepository workResultEventPushRecords,
            WorkResultNotifier workResultNotifier,
            IWorkflowSettingAppService workflowSettingAppService,
            IWorkflowInstanceAppService workflowInstanceAppService)
        {
            _workResultRepository = workResultRepository;
            _inspectResultAppService = inspectResultAppService;
            _deviceInspectResultAppService = deviceInspectResultAppService;
            _workResultStatisticsRepository = workResultStatisticsRepository;
            _inspectResultRepository = inspectResultRepository;
            _inspectItemResultRepository = inspectItemResultRepository;
            _deviceInspectResultRepository = deviceInspectResultRepository;
            _workTaskGroupRepository = workTaskGroupRepository;
            _workRepository = workRepository;
            _workTaskRepository = workTaskRepository;
            DistributedCache = workResultDtoCache;
            DistributedEventBus = distributedEventBus;
            _workAuditRepository = workAuditRepository;
            _workResultReadOnlyRepository = workResultReadOnlyRepository;
            WorkResultDetailsCache = distributedCache;
            _backgroundJobManager = backgroundJobManager;
            SettingManager = settingManager;
            _workResultProvider = workResultProvider;
            _dataFilter = dataFilter;
            _workResultEventPushRecords = workResultEventPushRecords;
            _workResultNotifier = workResultNotifier;
            
            _workflowSettingAppService = workflowSettingAppService;
            _workflowInstanceAppService = workflowInstanceAppService;
        }

        /// <summary>
        /// GET: /api/app/work-result
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Obsolete]
        public virtual async Task<PagedResultDto<WorkResultDto>> GetListAsync(GetWorkResultsInput input)
        {
            // Any client-supplied sort is overwritten, so callers, WorkResultExportExcelAsync
            // included, always get the newest StartTime first.
            input.Sorting = $"{nameof(WorkResult.StartTime)} desc";
            // The count takes the same filters as the page query but no paging, so it reports
            // every matching row. Keep both argument lists identical when adding a filter, or the
            // total and the page will disagree.
            var total = await _workResultRepository.GetCountAsync(buildingName: input.BuildingName,
                companyName: input.CompanyName, startXlargerThanStartTime: input.StartXLargerThanStartTime,
                startXlowerThanStartTime: input.StartXLowerThanStartTime,
                endXlargerThanEndTime: input.EndXLargerThanEndTime,
                endXlowerThanEndTime: input.EndXLowerThanEndTime,
                workId: input.WorkId,
                workRecordId: input.WorkRecordId,
                workTaskGroupId: input.WorkFlowTaskGroupId, 
                isErr: input.IsExceptional,
                impLevel: input.importanceLevel,
                statuses: input.Status,
                userId: input.UserId,
                isTiming: input.IsTiming, filter: input.Filter,   taskPlanIds: input.TaskPlanIds);
          
            var items = await _workResultRepository.GetPagedListAsync(buildingName: input.BuildingName,
                companyName: input.CompanyName, startXlargerThanStartTime: input.StartXLargerThanStartTime,
                startXlowerThanStartTime: input.StartXLowerThanStartTime,
                endXlargerThanEndTime: input.EndXLargerThanEndTime,
                endXlowerThanEndTime: input.EndXLowerThanEndTime,
                sorting: input.Sorting,
                maxResultCount: input.MaxResultCount,
                skipCount: input.SkipCount,
                workId: input.WorkId,
                workRecordId: input.WorkRecordId,
                workTaskGroupId: input.WorkFlowTaskGroupId,
                isErr: input.IsExceptional,
                impLevel: input.importanceLevel,
                statuses: input.Status, userId: input.UserId,
                isTiming: input.IsTiming,
                filter: input.Filter, taskPlanIds: input.TaskPlanIds);
            // Each entity is mapped one after another, run synchronously. Each mapping issues a
            // statistics lookup, a task count and an inspect-item query, so a page of N results
            // costs about 3N extra queries.
            var dtos = items.Select(x => AsyncHelper.RunSync(() => MapWorkResultAsync(x))).ToList();
            
            return new PagedResultDto<WorkResultDto>(total, dtos);
        }

        /// <summary>
        /// GET: /api/app/work-result/get/{result-id}
        /// </summary>
        /// <param name="resultId"></param>
        /// <returns></returns>
        [Authorize]
        public virtual async Task<WorkResultDto> GetAsync(Guid resultId)
        {
            // Delegates entirely to the provider; no statistics or item counts are added here.
            return await _workResultProvider.GetAsync(resultId);
        }

        /// <summary>
        /// GET: /api/app/work-result/get-by-identifier/{identifier}
        /// </summary>
        /// <param name="identifier"></param>
        /// <returns></returns>
        [Authorize]
        public virtual async Task<WorkResultDto> GetByResultIdentifierAsync(Guid identifier)
        {
            return await _workResultProvider.GetByResultIdentifierAsync(identifier);
        }

        /// <summary>
        /// DELETE: /api/app/work-result/{id}
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [Authorize("WorkDesignWorkExec.Delete")]
        public virtual async Task DeleteAsync(Guid id)
        {
            // Only the WorkResult with this id is passed to the repository delete; no related
            // inspect, device or statistics rows are touched in this method.
            await _workResultRepository.DeleteAsync(id);
        }

        /// <summary>
        /// POST: /api/app/work-result
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize("WorkDesignWorkExec.Create")]
        [UnitOfWork]
        public virtual async Task<WorkResultDto> CreateAsync(WorkResultCreateDto input)
        {
            // Declared outside the inner unit of work so the saved entity is still available for
            // queuing jobs and mapping after that scope is disposed.
            WorkResult? result;
            // A new unit of work, separate from the ambient [UnitOfWork] one, with no database
            // transaction around its steps. It is saved and completed before the background jobs
            // are queued, so those jobs run against stored data.
            using (var unitOfWork = UnitOfWorkManager.Begin(
                requiresNew: true , isTransactional: false))
            {
                // The ABP GetAsync throws EntityNotFoundException when the work id is unknown, so
                // an invalid WorkId stops the submission here.
                var workInfo =  await _workRepository.GetAsync(input.WorkId);
                // Defaults to the work's current version. A supplied WorkflowId replaces it with
                // the version of the matching Details entry, and with null when no entry matches.
                string version = workInfo?.CurrentVersion.Version;
                //节点工作版本号
                
                if (input.WorkflowId!=null)
                {
                     var detailInfo = workInfo?.Details.FirstOrDefault(x => x.Id== input.WorkflowId);
                     version = detailInfo?.Version;
                }
                // The number of results already stored for this work, counted across all years, is
                // the sequence part of the new code.
                var workResultCount = await _workResultRepository.GetCountAsync(
                     workId: workInfo.Id);
               
                // With WorkCode "W01", the current four-digit year of the server's local clock and
                // 7 existing results, the code is "W01-" plus that year plus "-0007". PadLeft only
                // pads, so a count of 12345 keeps all five digits. The code is used only when a
                // new result is inserted.
                string nextCode = workInfo?.WorkCode +"-"+ DateTime.Now.ToString("yyyy")+"-"+  workResultCount.ToString().PadLeft(4,'0');

                // The client-generated Identifier makes a resubmission idempotent: a known
                // identifier takes the update branch instead of creating a second result.
                result = await _workResultRepository.FindByIdentifier(input.Identifier); //这里有并发问题。
                if (result == null)
                {
                    result = new WorkResult(id: GuidGenerator.Create(), startTime: input.StartTime,
                        workId: input.WorkId, nextCode, input.WorkExecStatus, input.Identifier,
                        input.PauseTimes, input.PauseTiemLength, input.Signature, input.EndTime, CurrentUser.TenantId);
                    // The version is kept as an extra property named "WorkVersion" and may be
                    // null, as traced above.
                    result.SetProperty("WorkVersion", version);

                    // The calling application's id goes into Imei on both the insert and update
                    // paths.
                    result.Imei = CurrentApp.Id;

                    if (input.WorkRecordId != null)
                        result.SetWorkRecordId((Guid)input.WorkRecordId);

                    // Users come from the ExecuteUserIds string. An authenticated submitter with a
                    // non-empty id is added as well, so the person submitting is recorded among
                    // the executors.
                    var users = WorkExecHelper.ParseUserIds(input.ExecuteUserIds);
                    var currentUserId = CurrentUser.Id;
                    if (currentUserId != null && currentUserId != Guid.Empty)
                    {
                        users.Add((Guid)currentUserId);
                    }

                    foreach (var user in users)
                    {
                        result.AddExecUser(user);
                    }

                    result.SetStatus(input.WorkExecStatus);
                    result = await _workResultRepository.InsertAsync(result);
                }
                else
                {
                    // The update branch refreshes the times, status, pause data, signature and
                    // tenant. It leaves the code, executors, work record id and WorkVersion as
                    // first stored.
                    result.Update(input.StartTime, input.WorkId, input.WorkExecStatus, input.Identifier, input.PauseTimes,
                        input.PauseTiemLength, input.Signature, input.EndTime, CurrentUser.TenantId);
                    result.Imei = CurrentApp.Id;
                    result.SetStatus(input.WorkExecStatus);
                    result = await _workResultRepository.UpdateAsync(result);
                }

                //创建巡检结果
                if (!input.Remark.IsNullOrWhiteSpace() || !input.RemarkImages.IsNullOrWhiteSpace())
                {
                    await _inspectResultAppService.CreateAsync(new CreateInspectResultDto
                    {
                        WorkId = input.WorkId,
                        WorkName = workInfo.Title,
                        DeviceId = null,
                        DeviceName = "",
                        InspectItemId = null,
                        InspectItemName = "",
                        Text = input.Remark,
                        FileTokens = input.RemarkImages,
                        CopyToUserIdStrs = input.ForwardTo,
                        NoteType = NoteType.Work,
                        WorkResultIdentity = input.Identifier
                    });
                }

                //创建设备、任务检查项结果
                if (input.DeviceResults.Any())
                {
                    // All device results, with their inspect-item results, go to the device
                    // inspect service as one list.
                    await _deviceInspectResultAppService.CreateDeviceAndInspectItemAsync(input.DeviceResults.ToList());
                }

                // Changes are flushed first, then the scope is completed, so everything above is
                // persisted before the jobs below are queued.
                await unitOfWork.SaveChangesAsync();
                await unitOfWork.CompleteAsync();
            }

            // The workflow job is queued only for results whose status is WorkflowStatus.Test. The
            // after-submit job below is queued for every submission, whether it inserted or
            // updated.
            if (result.WorkExecStatus == Exec.WorkResults.WorkflowStatus.Test)
            {
                await _backgroundJobManager.EnqueueAsync(new WorkResultWorkFlowJobsArgs()
                     {
                         TenantId = CurrentTenant.Id,
                         WorkResultId = result.Id
                     }, priority: BackgroundJobPriority.Normal);
            }
            await _backgroundJobManager.EnqueueAsync(new WorkResultAfterSubmitJobArgs
            {
                TenantId = CurrentTenant.Id,
                WorkResultId = result.Id
            });

            var mapDtoResult = ObjectMapper.Map<WorkResult,WorkResultDto>(result);

            return mapDtoResult;
        }
        
        
        /// <summary>
        /// PUT: /api/app/work-result/{id}
        /// </summary>
        /// <param name="id"></param>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize("WorkDesignWorkExec.Create")]
        public virtual async Task<WorkResultDto> UpdateAsync(Guid id, WorkResultUpdateDto input)
        {
            // GetAsync throws when the id is unknown. EndTime is overwritten only when supplied,
            // while the status is always replaced with the input value.
            var result = await _workResultRepository.GetAsync(id);
            if (input.EndTime.HasValue) result.SetEndTime(input.EndTime.Value);
            result.SetStatus(input.WorkExecStatus);
           
            result = await _workResultRepository.UpdateAsync(result);
            
            return ObjectMapper.Map<WorkResult, WorkResultDto>(result);
        }

        /// <summary>
        /// 作业巡检结果提交
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize("WorkDesignWorkExec.Create")]
        public virtual async Task SubmitWorkResultAsync(WorkResultCreateDto input)
        {
            // Shares CreateAsync's insert-or-update by identifier and its background jobs, but
            // drops the returned DTO.
            await CreateAsync(input);
        }

        /// <summary>
        /// 统计巡检结果总数
        /// 包括正常项数、异常项未检项数、正常设备数、异常设备数、未检设备数
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public async Task<WorkResultDto> MapWorkResultAsync(WorkResult result)
        {
            // Builds a list/history DTO: entity mapping, then device counts from the statistics
            // row, then item counts from the inspect-item results.
            var dto = ObjectMapper.Map<WorkResult, WorkResultDto>(result);

            // 2024年1月15日 需求变更，需要返回当前巡检版本用于支持重用
            if (dto.Work != null)
            {
                // Current becomes the Activity-state detail with the highest VersionNumber, or
                // null when no detail is active.
                dto.Work.Current = dto.Work.Details.Where(x => x.State == WorkDetailState.Activity).OrderByDescending(x => x.VersionNumber).FirstOrDefault();
            }
            
            var statistics=await _workResultStatisticsRepository.FindByResultIdAsync(result.Id);

            // Device figures and Statistics are filled only when a statistics row exists;
            // otherwise they keep the DTO defaults. Example: 10 devices, 2 exceptional and 3
            // missed give NormalDevice 5.
            if (statistics!=null)
            {
                dto.DeviceCount =statistics.DeviceCount;
                dto.NormalDevice =dto.DeviceCount- statistics.ExceptionalDeviceCount-statistics.MissDeviceCount;
                dto.AbnormalDevice =statistics.ExceptionalDeviceCount;
                dto.MissDevice = statistics.MissDeviceCount;
                dto.ImgCount = statistics.ImgCount;
                dto.NoteCount = statistics.NoteCount;
                dto.Statistics = ObjectMapper.Map<WorkResultStatistics, WorkResultStatisticsDto>(statistics);
            }

            //获得总计划巡检项数
            var totalTaskCount = await _workRepository.GetTaskCountAsync(dto.WorkId);
            //获得做过项总数
            var resultInspectItemResult = await _inspectItemResultRepository.GetListAsync(workId: result.WorkId, WorkResultIdentity: result.WorkResultIdentity);

            // NoCheck results are left out of the done items. Example: 20 planned tasks and 15
            // results, of which 3 are NoCheck and 2 abnormal, give inspectItemNum 12, AbnormalItem
            // 2, MissItem 8 and NormalItem 10. No value is clamped, so more checked results than
            // planned tasks makes MissItem negative.
            var checkedItemResults =resultInspectItemResult.Where(op =>op.ResultType!=Exec.InspectResults.InspectItemResultType.NoCheck).ToList();
            int inspectItemNum = checkedItemResults.Count;
            dto.ItemCount = totalTaskCount;
            dto.AbnormalItem = checkedItemResults.Where(op =>op.ResultType!=Exec.InspectResults.InspectItemResultType.NoCheck && op.IsAbnormal()).Count();
            dto.MissItem = totalTaskCount - inspectItemNum;
            dto.NormalItem = inspectItemNum - dto.AbnormalItem;
            // Counts every item result whose Check is NotCheck, NoCheck results included, unlike
            // the other item figures.
            dto.CheckItem = resultInspectItemResult.Where(
                    x => x.Check == CheckStatus.NotCheck)
                .Count();
            return dto;
        }

        #region 其他作业结果服务

        /// <summary>
        /// Returns the plain entity mapping from the repository's FindByWorkId, with none of the
        /// statistics or item counts that MapWorkResultAsync adds.
        /// </summary>
        [Authorize]
        public async Task<WorkResultDto> FindByWorkId(Guid id)
        {
            var result = await _workResultRepository.FindByWorkId(id);
            var mapDtoResult =  ObjectMapper.Map<WorkResult, WorkResultDto>(result);
            return mapDtoResult;
        }

        /// <summary>
        /// 整个任务的巡检项检查
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        /// <exception cref="JalrizoUserFriendlyException"></exception>
        [Authorize("WorkDesignWorkExec.Check")]
        public async Task CheckWorkAsync(CheckInput input)
        {
            // An empty identity, a null work id or an empty work name is rejected before any query
            // runs.
            if (input.WorkResultIdentity.Equals(Guid.Empty) || input.WorkId == null || input.WorkName.IsNullOrEmpty()) 
                throw new JalrizoUserFriendlyException(ErrorDescriber.ParamIsNull);
            
            // 找到本次巡检结果下的所有异常项
            // 更新这些异常项的检查状态
            var tasks = await _inspectItemResultRepository.GetListbyIdentityAsync(input.WorkResultIdentity, input.WorkId);
            // Only abnormal item results are marked. Each one is updated and also gets its own
            // CheckNote InspectResult, with the work name as index and a null res, so N abnormal
            // items cause N updates and N inserts. None means nothing is written.
            var abnormalTasks = tasks.Where(x => x.IsAbnormal()).ToList();
            foreach (var check in abnormalTasks)
            {
                check.SetCheck(true);
                await _inspectItemResultRepository.UpdateAsync(check);
                string remark = input.WorkName ?? "";
                var inspectResult = new InspectResult(
                    id: GuidGenerator.Create(),
                    identity: input.WorkResultIdentity,
                    index: remark,
                    WopInspectId: input.WorkId,
                    WopInspectName: input.WorkName,
                    deviceId: check.DeviceId,
                    deviceName: "",
                    inspectItemId: check.InspectItemId,
                    inspectItemName: check.InspectItemName,
                    res: null,
                    tenantId: CurrentTenant.Id);
                inspectResult.SetType(NoteType.CheckNote);
                await _inspectResultRepository.InsertAsync(inspectResult);
            }
        }

        /// <summary>
        /// 巡检历史数据
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize]
        public async Task<List<WorkHistoryData>> WorkHistoryDataAsync(WorkHistoryInput input)
        {
            // Returns one summary per result of the work between Start and End, in the order the
            // repository returns them.
            List<WorkHistoryData> result = new List<WorkHistoryData>();
            var list = await _workResultRepository.GetHistoryDataAsync(input.WorkId, input.Start, input.End);
            foreach (var item in list)
            {
                var res = new WorkHistoryData();
           
                    // Each result goes through MapWorkResultAsync, with the same per-result query
                    // cost as the paged list.
                    var data = await MapWorkResultAsync(item);
                    res.AbNormalDevice = data.AbnormalDevice;
                    res.AbnormalItem = data.AbnormalItem;
                    res.ImgCount = data.ImgCount;
                    // The history rows are expected to carry an EndTime; a null one makes .Value
                    // throw InvalidOperationException and aborts the whole call.
                    res.InspectTime = item.EndTime!.Value;
                    res.MissDevice = data.MissDevice;
                    res.MissItem = data.MissItem;
                    res.NormalDevice = data.NormalDevice;
                    res.NormalItem = data.NormalItem;
                    res.NoteCount = data.NoteCount;
                    result.Add(res);
            }

            return result;
        }
 
        /// <summary>
        /// 巡检结果表导出
        /// </summary>
        /// <param name="identity"></param>
        /// <returns></returns>
        public async Task<List<ExportExcelDto>> ExportExcel(Guid identity)
        {
            // Builds one export row per device result of the identified work result, each row
            // holding that device's inspect-item results.
            List<ExportExcelDto> result = new List<ExportExcelDto>();
            var work = await _workResultRepository.FindDetailAsync(identity);
            // An unknown identity surfaces as EntityNotFoundException instead of an empty export.
            if (work == null)
            {
                throw new EntityNotFoundException(typeof(WorkResult), identity);
            }
            var devices = await _deviceInspectResultRepository.GetListByResultAsync(identity);
            var items =await  _inspectItemResultRepository.GetListByResultAsync(identity);
            // Items are grouped by DeviceId so each device row can pick up its items. Items whose
            // device has no device result are not exported.
            var group = items.GroupBy(x => x.DeviceId);
            // A single executor string, the user names joined by ", ", is shared by every item row
            // because per-item executors are not resolved.
            var users = await UserMapper.MapByIdsAsync(work.ExecUsers.Select(x=>x.UserId).ToArray()    );
            var executor = "";
            if (users != null && users.Any())
            {
                executor = string.Join(", ", users.Select(x => x.UserName));
            }
            foreach (var d in devices)
            {
                var export = new ExportExcelDto()
                {
                    WorkName = work.Work.Title,
                    DeviceName = d.DeviceName,
                    Stop = d.StatusName
                };
                // A device with no matching item group still produces a row, with an empty Items
                // list.
                var device = group.FirstOrDefault(x => x.Key == d.DeviceId);
                if (device != null)
                {
                    foreach (var item in device)
                    {
                        var itemExport = new ItemExport()
                        {
                            ItemName = item.InspectItemName,
                            Result = item.Result,
                            Time = item.InspectTime.ToString(),
                            User = executor
                        };
                        export.Items.Add(itemExport);
                    }
                }

                result.Add(export);
            }

            return result;
        }

        /// <summary>
        /// Lists the task groups of the work whose devices have no device result under this
        /// identifier, each with its tasks.
        /// </summary>
        public async Task<PagedResultDto<TaskGroupWithDetails>> GetMissCheckTaskGroupListAsync(Guid workResultIdentity)
        {
            var output = new List<TaskGroupWithDetails>();
            var workResult = await _workResultRepository.FindByIdentifier(workResultIdentity);
            // An unknown identifier yields an empty page with total 0 instead of an error.
            if (workResult == null)
            {
                return new PagedResultDto<TaskGroupWithDetails>(0, output);
            }
            // Work and its Details are loaded before CurrentVersion is read on the next line.
            await _workResultRepository.EnsurePropertyLoadedAsync(workResult, x => x.Work);
            await _workRepository.EnsureCollectionLoadedAsync(workResult.Work, x => x.Details);
            // The groups come from the work's current version, not from the version stored on the
            // result, and at most 999 of them are read.
            var taskGroups = await _workTaskGroupRepository.GetListAsync(workResult.WorkId, workResult.Work.CurrentVersion.Version, 999, 0);
            var deviceResults = await _deviceInspectResultRepository.GetListByResultAsync(workResultIdentity);
            
            //获取未巡检的设备点--工作任务组
            var groups = taskGroups.Where(x => !deviceResults.Select(d => d.DeviceId).Contains(x.DeviceId))
                .Select(x => ObjectMapper.Map<WorkTaskGroup, TaskGroupDto>(x)).ToList();
            
            foreach (var group in groups)
            {
                var dto = new TaskGroupWithDetails()
                {
                    TaskGroup = group
                };
                // One task query runs per missing group, without a row limit.
                var tasks = await _workTaskRepository.GetListAsync(group.Id, group.DeviceId, false, int.MaxValue, 0);
                dto.Tasks = tasks.Select(t => ObjectMapper.Map<WorkTask, TaskDto>(t)).ToList();
                output.Add(dto);
            }

            // The total equals the number of missing groups, and no paging is applied to the
            // output.
            return new PagedResultDto<TaskGroupWithDetails>(groups.Count, output);
        }

        #endregion

        public async Task<WorkResultWithDetailsDto> GetWorkResultDetailsAsync(Guid workResultIdentity)
        {
            // Repeated calls for the same identifier within 15 seconds return the cached DTO, so
            // newer changes to that result can take up to 15 seconds to show.
            return await WorkResultDetailsCache.GetOrAddAsync(
                workResultIdentity.ToString(),
                async () =>
                {
                    var result = await _workResultReadOnlyRepository.GetWorkResultDetailsAsync(workResultIdentity);
                    return ObjectMapper.Map<WorkResultWithDetails, WorkResultWithDetailsDto>(result);
                },
                () => new DistributedCacheEntryOptions
                {
                    AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(15)
                }
            );
        }
        
        /// <summary>
        /// 工作历史记录统计
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task ExecStatisticAsync(ExecStatisticInput input)
        {
            // Completed results, up to MaxResultCount, are each queued for a statistics
            // recalculation job.
            var resultList =await _workResultRepository.GetListCompletedAsync(true, input.MaxResultCount);
            for (var i = 0; i < resultList.Count(); i++)
            {
                var item = resultList[i];
                // The jobs are staggered by 15 seconds each: i = 0 runs after 15 seconds and i = 3
                // after 60. Each job carries a WorkResultSto mapped at queue time.
                await _backgroundJobManager.EnqueueAsync(
                    new WorkResultStatisticBackgroundJobArgs(
                        ObjectMapper.Map<WorkResult, WorkResultSto>(item)), 
                        BackgroundJobPriority.AboveNormal,
                        TimeSpan.FromSeconds(((i + 1) * 15)));
            }
        }

        /// <summary>
        /// 作业巡检结果列表导出
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<FileDto> WorkResultExportExcelAsync(GetWorkResultsInput input)
        {
            // A single page holding every match is requested through GetListAsync. That forces the
            // StartTime descending sort and the per-row mapping queries for the whole export.
            input.SkipCount = 0;
            input.MaxResultCount = int.MaxValue;
            var result = await GetListAsync(input);
            String path = "作业巡检结果列表.xlsx";

            // EpPlusExcelExporter must have been injected. The sheet name and file name are fixed,
            // and the column layout comes from WorkResultExcelDesc.
            return EpPlusExcelExporter.ExportToFile(path, "作业巡检结果列表", result.Items
                    .ToList()
                , new WorkResultExcelDesc());
        }

        public async Task<WorkResultSettingDto> GetWorkResultSettingAsync()
        {
            var result = new WorkResultSettingDto();
            // On the host, with no tenant, Guid.Empty is used as the tenant id. A flag is true
            // only when the stored string equals "true" ignoring case; a missing setting reads as
            // false.
            result.AutoPushEvent = (await SettingManager.GetOrNullForTenantAsync("Exec.EventPushSetting.AutoPush", CurrentTenant.Id ?? Guid.Empty))?.ToLower()=="true";
            result.PushEventAfterAudited = (await SettingManager.GetOrNullForTenantAsync("Exec.EventPushSetting.PushAfterAudited", CurrentTenant.Id ?? Guid.Empty))?.ToLower()=="true";

            return result;
        }

        /// <summary>
        /// 推送作业流程信息
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        /// <exception cref="UserFriendlyException"></exception>
        [UnitOfWork]
        public async Task PushAsync(Guid id)
        {
            // FindAsync returns null for an unknown id, which is turned into a user-facing error.
            var workResult = await _workResultRepository.FindAsync(id);
            if (workResult == null)
            {
                throw new UserFriendlyException($"没有找到流程结果{id}的数据！");
            }

            // Records who pushed which result; CurrentUser.GetId throws when no user is signed in.
            await _workResultEventPushRecords.InsertAsync(
                new WorkResultEventPushRecord(GuidGenerator.Create(), CurrentUser.GetId() ,id));
            // The event job is keyed by WorkResultIdentity rather than the entity id, and carries
            // the tenant so it can run in that tenant's context.
            await _backgroundJobManager.EnqueueAsync(new WorkResultEventBackgroundJobArgs()
            {
                WorkResultIdentity = workResult.WorkResultIdentity,
                TenantId = CurrentTenant.Id
            }, BackgroundJobPriority.Normal);
        }

        public async Task ResultRepairAsync(int count = 100)
        {
            using (_dataFilter.Disable<IMultiTenant>())
            {
            }
        }

        public async Task WorkResultSettingAsync(WorkResultSettingDto input)
        {
            // bool.ToString writes "True" or "False", which the lower-casing read in
            // GetWorkResultSettingAsync turns into the expected values. These writes go to the
            // current tenant.
            await SettingManager.SetForCurrentTenantAsync("Exec.EventPushSetting.AutoPush", input.AutoPushEvent.ToString());
            await SettingManager.SetForCurrentTenantAsync("Exec.EventPushSetting.PushAfterAudited", input.PushEventAfterAudited.ToString());
        }
    }
}
