/*
 * Records, updates and reads a device's inspection results within one work run, keyed by
 * WorkResultIdentity, and enriches them with the work's task groups, tasks, statistics and notes.
 * On the create paths, CreateInnerAsync builds a device result plus its item results, notes and
 * repair notes into caller-owned lists without saving them, and SaveEntities then inserts each
 * list in one batch. On the list path, MapGetListOutputDtosAsync loads groups, tasks, item results
 * and notes once per page, and MapGetListOutputDtoAsync matches each device against those
 * in-memory lists. The service also stores standalone inspection details with their notes, marks
 * abnormal items as checked, and builds a device's history with daily counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Jalrinix.StandardWork.Exec.Result;
using Jalrinix.AbpExtensions;
using Jalrinix.AbpExtensions.ErrorCodes;
using Jalrinix.StandardWork.Exec.DeviceInspectResults;
using Jalrinix.Utility.Date;
using Jalrinix.StandardWork.Exec.InspectResults;
using Jalrinix.StandardWork.Exec.InspectItemResults;
using Jalrinix.StandardWork.WorkDesign.Works;
using Volo.Abp.Uow;
using Jalrinix.StandardWork.Exec.Device;
using Volo.Abp.ObjectMapping;
using Jalrinix.StandardWork.WorkDesign.TaskGroups;
using Jalrinix.StandardWork.WorkDesign.Tasks;
using Jalrinix.StandardWork.Exec.Statistics;
using System.IO;
using Jalrinix.Common.Abstractions;
using Jalrinix.StandardWork.Exec.InspectItem;

namespace Jalrinix.StandardWork.Exec.AppServices.DeviceInspectResults
{
    /// <summary>
    /// Every call needs an authenticated user; the write methods additionally demand a named
    /// WorkDesignWorkExec permission.
    /// </summary>
    [Authorize]
    public class DeviceInspectResultAppService : ExecAppService, IDeviceInspectResultAppService
    {
        private readonly IDeviceInspectResultRepository _deviceInspectResultRepository;
        private readonly IDeviceInspectResultManager _deviceInspectResultManager;
        /// <summary>
        /// Held as concrete services so CreateInnerAsync can call CreateEntity and
        /// CreateEntityAsync, which build entities for batch saving instead of writing them one by
        /// one.
        /// </summary>
        private readonly InspectResultAppService _inspectResultAppService;
        private readonly InspectItemResults.InspectItemResultAppService _inspectItemResultAppService;
        private readonly IDeviceResultStatisticsRepository _deviceResultStatisticsRepository;
        private readonly IDeviceStatisticsRepository _deviceStatisticsRepository;
        private readonly IWorkRepository _workRepository;
        private readonly IDeviceInspectDetailRepository _deviceInspectDetailRepository;
        private readonly IWorkTaskRepository _workTaskRepository;
        private readonly IInspectItemResultRepository _inspectItemResultRepository;
        private readonly IWorkTaskGroupRepository _workTaskGroups;
        private readonly IInspectResultRepository _inspectResultRepository;
        private readonly IWorkAppService _workAppService;
        private readonly IInspectItemEventRepairNoteRepository _inspectItemEventRepairNotes;
        /// <summary>
        /// Receives the file tokens gathered from notes, which SaveEntities inserts separately
        /// after the notes themselves.
        /// </summary>
        private readonly IRepository<InspectResultFileToken> _inspectResultFileTokenRepository;

        public DeviceInspectResultAppService(
            IWorkAppService workAppService,
            IWorkTaskRepository workTaskRepository,
            IWorkTaskGroupRepository workTaskGroups,
            IWorkRepository workRepository,
            IDeviceInspectResultRepository deviceInspectResultRepository,
            IDeviceInspectResultManager deviceInspectResultManager,
            InspectResultAppService inspectResultAppService,
            InspectItemResults.InspectItemResultAppService inspectItemResultAppService,
            IDeviceResultStatisticsRepository deviceResultStatisticsRepository,
            IDeviceStatisticsRepository deviceStatisticsRepository,
            IInspectItemEventRepairNoteRepository inspectItemEventRepairNoteRepository,
            IDeviceInspectDetailRepository deviceInspectDetailRepository,
            IInspectItemResultRepository inspectItemResultRepository,
            IInspectResultRepository inspectResultRepository,
            IRepository<InspectResultFileToken> inspectResultFileTokenRepository
            )
        {
            _workAppService = workAppService;
            _workTaskRepository = workTaskRepository;
            _workTaskGroups = workTaskGroups;
            _workRepository = workRepository;
            _deviceInspectResultRepository = deviceInspectResultRepository;
            _deviceInspectResultManager = deviceInspectResultManager;
            _inspectItemResultAppService = inspectItemResultAppService;
            _inspectResultAppService = inspectResultAppService;
            _deviceResultStatisticsRepository = deviceResultStatisticsRepository;
            _deviceStatisticsRepository = deviceStatisticsRepository;
            _inspectItemEventRepairNotes = inspectItemEventRepairNoteRepository;
            _deviceInspectDetailRepository = deviceInspectDetailRepository;
            _inspectItemResultRepository = inspectItemResultRepository;
            _inspectResultRepository = inspectResultRepository;
            _inspectResultFileTokenRepository = inspectResultFileTokenRepository;
        }

        public virtual async Task<PagedResultDto<DeviceInspectResultDto>> GetListAsync(GetDeviceInspectResultsInput input)
        {
            // The count and the page query take the same filters, so TotalCount describes the full
            // filtered set while only one page is loaded.
            var totalCount = await _deviceInspectResultRepository.GetCountAsync(
              input.Filter,
              input.WorkResultIdentity,
              input.WorkId,
              input.DeviceId,
              input.UserId,
              input.Status,
              input.ResultStatus,
              input.InspectTimeMin,
              input.InspectTimeMax
            );
            var result = await _deviceInspectResultRepository.GetListAsync(
              input.Filter,
              input.WorkResultIdentity,
              input.WorkId,
              input.DeviceId,
              input.UserId,
              input.Status,
              input.ResultStatus,
              input.InspectTimeMin,
              input.InspectTimeMax,
              input.Sorting,
              input.MaxResultCount,
              input.SkipCount
            );

            // A zero count returns an empty page and skips the statistics and task lookups in
            // MapGetListOutputDtosAsync.
            if (totalCount <= 0)
            {
                return new PagedResultDto<DeviceInspectResultDto>();
            }
            var list = await MapGetListOutputDtosAsync(result);
            // This re-sorts only the loaded page in memory, overriding input.Sorting within it:
            // first by task group SortNum, with a device that has no group counted as 0, then by
            // ResultStatus.
            list = list.OrderBy(x => x.TaskGroup?.SortNum ?? 0).ThenBy(x => x.ResultStatus).ToList();
            return new PagedResultDto<DeviceInspectResultDto>
            {
                TotalCount = totalCount,
                Items = list
            };
        }

        public virtual async Task<DeviceInspectResultDto> GetAsync(Guid id)
        {
            var entity = await _deviceInspectResultRepository.FindAsync(id);
            return ObjectMapper.Map<DeviceInspectResult, DeviceInspectResultDto>(entity);
        }

        [Authorize("WorkDesignWorkExec.Delete")]
        public virtual async Task DeleteAsync(Guid id)
        {
            await _deviceInspectResultRepository.DeleteAsync(id);
        }

        [Authorize("WorkDesignWorkExec.Create")]
        public async Task<DeviceInspectResultDto> CreateAsync(DeviceInspectResultCreateDto input)
        {
            // CreateInnerAsync fills these lists and SaveEntities writes them, so nothing reaches
            // the database until every entity has been built.
            List<DeviceInspectResult> deviceInspectResults = new();
            List<InspectItemResult> inspectItemResults = new();
            List<Jalrinix.StandardWork.Exec.InspectResults.InspectResult> notes = new();
            List<InspectItemEventRepairNote> repairNotes = new();

            var deviceInspectResult = await CreateInnerAsync(input, inspectItemResults, notes, repairNotes);
            if (deviceInspectResult != null)
            {
                deviceInspectResults.Add(deviceInspectResult);
                await SaveEntities(deviceInspectResults, inspectItemResults, notes, repairNotes);
            }

            return MapResult(deviceInspectResult);
        }

        private async Task<DeviceInspectResult> CreateInnerAsync(DeviceInspectResultCreateDto input, List<InspectItemResult> inspectItemResults, List<Jalrinix.StandardWork.Exec.InspectResults.InspectResult> notes, List<InspectItemEventRepairNote> repairNotes)
        {
            // The work's current version is stamped on the result; SetDeviceResultState and the
            // list mapping later use that version to find the matching task group.
            var work = await _workAppService.FindAsync(input.WorkId, input.WorkflowId);
            var deviceResult = new DeviceInspectResult(
                GuidGenerator.Create(), input.WorkId, input.DeviceId,
                input.DeviceName, input.Status, input.StatusName,
                input.WorkResultIdentity, input.CompletedTime ?? Clock.Now, input.UnlockTime,
                input.UnlockProof, input.Gps, work.Current.Version, CurrentTenant.Id
                );

            // The state is derived from the submitted item results before any item entities exist,
            // so it reflects the input rather than stored rows.
            await SetDeviceResultState(input.InspectItemResults, deviceResult);

            // Freeze is checked after SetDeviceResultState, so a frozen device ends as Other even
            // if it was marked Miss or Exception.
            if (input.Status == (int)Exec.WorkResults.WorkCheckInItemStatus.Freeze)
            {
                deviceResult.SetResultStatus(DeviceResults.ResultStatus.Other);
            }

            // A work-level note with no inspect item is created only when there is remark text or
            // images; ForwardTo alone does not create one here.
            if (!input.Remark.IsNullOrWhiteSpace() || !input.RemarkImages.IsNullOrWhiteSpace())
            {

                var result = _inspectResultAppService.CreateEntity(new CreateInspectResultDto
                {
                    WorkId = input.WorkId,
                    WorkName = work.Title,
                    DeviceId = input.DeviceId,
                    DeviceName = input.DeviceName,
                    InspectItemId = default,
                    InspectItemName = "",
                    Text = input.Remark,
                    FileTokens = input.RemarkImages,
                    CopyToUserIdStrs = input.ForwardTo,
                    NoteType = NoteType.Work,
                    WorkResultIdentity = input.WorkResultIdentity
                });
                notes.Add(result);
            }

            // When the status is Other, no item results are built, so a frozen device keeps only
            // its header and any note.
            if (!input.InspectItemResults.IsNullOrEmpty() && deviceResult.ResultStatus != DeviceResults.ResultStatus.Other)
            {
                foreach (var inspectItemResultDto in input.InspectItemResults)
                {
                    // Each item result inherits the device's WorkflowId; the item service may
                    // append to notes and repairNotes, and it may return null, in which case
                    // nothing is added.
                    inspectItemResultDto.WorkflowId = input.WorkflowId;
                    var itemResult = await _inspectItemResultAppService.CreateEntityAsync(inspectItemResultDto, notes, repairNotes);
                    if (itemResult != null)
                        inspectItemResults.Add(itemResult);
                }
            }
            return deviceResult;
        }

        private async Task SetDeviceResultState(IList<InspectItemResultCreateDto> InspectItemResults, DeviceInspectResult result)
        {
            // The condition reads as "empty list, or every entry has both Result and Status
            // empty", because && binds tighter than ||.
            if (InspectItemResults.IsNullOrEmpty() || InspectItemResults.All(x => x.Result.IsNullOrEmpty()) && InspectItemResults.All(x => x.Status.IsNullOrEmpty()))
            {
                // The group is found by work, version and device; without a group the status is
                // left unchanged.
                var taskGroup = await _workTaskGroups.FirstOrDefaultAsync(x => x.WorkId == result.WorkId && x.WorkVersion == result.WorkVersion && x.DeviceId == result.DeviceId);
                if (taskGroup != null)
                {
                    var query = await AsyncExecuter.ToListAsync(
                        (await _workTaskRepository.GetQueryableAsync()).Where(x => x.TaskGroupId == taskGroup.Id));
                    // A device is Miss only if nothing was recorded and its group contains at
                    // least one task whose base type is Important.
                    if (
                        query.Any(x => x.BaseType == WorkDesign.Tasks.InspectItemBaseType.Important)
                    )
                    {
                        result.SetResultStatus(DeviceResults.ResultStatus.Miss);
                    }
                }
            }

            // This runs after the Miss check, so one abnormal importance level turns the result
            // into Exception, whatever the earlier step set.
            if (InspectItemResults != null && InspectItemResults.Any(x => Exec.InspectItem.InspectItemResultHelper.isAbnormal(x.ImportanceLevel)))
            {
                result.SetResultStatus(DeviceResults.ResultStatus.Exception);
            }
        }


        [Authorize("WorkDesignWorkExec.Create")]
        public async Task<DeviceInspectResultDto> UpdateAsync(Guid id, DeviceInspectResultUpdateDto input)
        {
            var deviceResult = await _deviceInspectResultManager.FindAsync(id);

            // An unknown id returns null rather than throwing.
            if (deviceResult == null)
                return null;

            deviceResult.Update(input.DeviceId, input.Status, input.StatusName, input.WorkResultIdentity, input.UnlockProof, input.UnlockTime, input.Gps);

            await SetDeviceResultState(input.InspectItemResults, deviceResult);

            if (input.Status == (int)Exec.WorkResults.WorkCheckInItemStatus.Freeze)
            {
                deviceResult.SetResultStatus(DeviceResults.ResultStatus.Other);
            }

            // The header is persisted before the note and the item results, so those later writes
            // run after the recomputed status is saved.
            await _deviceInspectResultManager.UpdateAsync(deviceResult);

            if (input.InspectResult != null)
            {
                await _inspectResultAppService.CreateAsync(input.InspectResult);
            }

            // Unlike the create path, item results are submitted here even when the status ended
            // as Other; CreateBatchAsync creates them rather than editing existing rows.
            if (!input.InspectItemResults.IsNullOrEmpty())
            {
                await _inspectItemResultAppService.CreateBatchAsync(input.InspectItemResults);
            }

            return MapResult(deviceResult);
        }


        [Authorize("WorkDesignWorkExec.Create")]
        public async Task CreateDeviceAndInspectItemAsync(List<DeviceInspectResultCreateDto> input)
        {
            // An empty list returns at once, so FirstOrDefault below always has an entry.
            if (!input.Any())
            {
                return;
            }
            var firstResult = input.FirstOrDefault();
            // Existing results are loaded only for the first entry's WorkResultIdentity, so every
            // entry is compared against that run.
            var results = await _deviceInspectResultRepository.GetListByResultAsync(firstResult.WorkResultIdentity);
            List<DeviceInspectResult> deviceInspectResults = new();
            List<InspectItemResult> inspectItemResults = new();
            List<Jalrinix.StandardWork.Exec.InspectResults.InspectResult> notes = new();
            List<InspectItemEventRepairNote> repairNotes = new();
            foreach (var item in input)
            {
                // A device that already has a result in that run is skipped, which lets the same
                // batch be resent without creating a second result for that device.
                if (!results.Any(x => x.DeviceId == item.DeviceId))
                {
                    deviceInspectResults.Add(await CreateInnerAsync(item, inspectItemResults, notes, repairNotes));
                }
            }
            await SaveEntities(deviceInspectResults, inspectItemResults, notes, repairNotes);
        }

        private async Task SaveEntities(List<DeviceInspectResult> deviceInspectResults, List<InspectItemResult> inspectItemResults, List<Jalrinix.StandardWork.Exec.InspectResults.InspectResult> notes, List<InspectItemEventRepairNote> repairNotes)
        {
            // Each list is inserted only when it has entries, so a call with nothing collected
            // does no writes.
            if (!deviceInspectResults.IsNullOrEmpty())
                await _deviceInspectResultRepository.InsertManyAsync(deviceInspectResults);
            if (!inspectItemResults.IsNullOrEmpty())
                await _inspectItemResultRepository.InsertManyAsync(inspectItemResults);
            if (!notes.IsNullOrEmpty())
            {
                await _inspectResultRepository.InsertManyAsync(notes);
                // File tokens live in the notes' FileTokens collections and are gathered across
                // all notes into one insert.
                var tokens = notes.SelectMany(x => x.FileTokens).ToList();
                if (tokens.Any())
                {
                    Logger.LogInformation("写入图片...");
                    await _inspectResultFileTokenRepository.InsertManyAsync(tokens);
                }
            }
            // Repair notes are produced only by the item result service during CreateEntityAsync.
            if (!repairNotes.IsNullOrEmpty())
                await _inspectItemEventRepairNotes.InsertManyAsync(repairNotes);
        }

        /// <summary>
        /// All entities are assumed to share the first entity's WorkResultIdentity, WorkId and
        /// WorkVersion, since every lookup below is built from that one entity.
        /// </summary>
        protected async Task<List<DeviceInspectResultDto>> MapGetListOutputDtosAsync(List<DeviceInspectResult> entities)
        {
            if (entities.IsNullOrEmpty())
            {
                return new List<DeviceInspectResultDto>();
            }

            var firstResult = entities.FirstOrDefault();
            var statistics = await _deviceResultStatisticsRepository.GetByWorkResultIdentityAsync(firstResult.WorkResultIdentity);
            // Device statistics are fetched for all devices on the page in one query and matched
            // back by DeviceId.
            var statisticsItems = await _deviceStatisticsRepository.GetListAsync(entities.Select(x => x.DeviceId).ToArray());
            var workVersion = firstResult.WorkVersion;
            // The group query is kept as a query, not just a list, so it can also serve as the
            // subquery that selects tasks by group id.
            var groupQuery = (await _workTaskGroups.GetQueryableAsync()).Where(x => x.WorkId == firstResult.WorkId && x.WorkVersion == workVersion);
            var groups = await groupQuery.ToDynamicListAsync<WorkTaskGroup>();

            var taskQuery = (await _workTaskRepository.GetQueryableAsync())
                            .Where(x => groupQuery.Select(g => g.Id).Contains(x.TaskGroupId));
            var tasks = await taskQuery.ToDynamicListAsync<WorkTask>();

            // Every item result and note of the run is loaded once; the per-device mapping then
            // filters these lists in memory instead of querying per device.
            var inspectItemQuery = (await _inspectItemResultRepository.GetQueryableAsync())
                .Where(x => x.WorkResultIdentity == firstResult.WorkResultIdentity);
            var inspectItemResults = await inspectItemQuery.ToDynamicListAsync<InspectItemResult>();
            // 构建基础查询

            var inspectNodesQuery = (await _inspectResultRepository.GetQueryableAsync())
                                .Where(x => x.WorkResultIdentity == firstResult.WorkResultIdentity);
            var inspectResults = await inspectNodesQuery.ToDynamicListAsync<Jalrinix.StandardWork.Exec.InspectResults.InspectResult>();

            //创建一次任务内所有设备结果列表
            List<DeviceInspectResultDto> result = new();

            foreach (var item in entities)
            {
                // The run statistics are matched by DeviceResultId, while device statistics are
                // matched by DeviceId; either may be null.
                result.Add(await MapGetListOutputDtoAsync(item, groups, tasks, inspectItemResults, inspectResults, statistics.FirstOrDefault(m => m.DeviceResultId == item.Id), statisticsItems.FirstOrDefault(m => m.DeviceId == item.DeviceId)));
            }

            return result;
        }


        /// <summary>
        /// Returns one device's DTO with its group, counts and item results, matched against lists
        /// preloaded by MapGetListOutputDtosAsync.
        /// </summary>
        private async Task<DeviceInspectResultDto> MapGetListOutputDtoAsync(DeviceInspectResult entity, List<WorkTaskGroup> groups, List<WorkTask> tasks, List<InspectItemResult> inspectItemResults, List<Jalrinix.StandardWork.Exec.InspectResults.InspectResult> inspectResults, DeviceResultStatistics statistics = null, DeviceStatistics deviceStatistics = null)
        {
            var dto = ObjectMapper.Map<DeviceInspectResult, DeviceInspectResultDto>(entity);
            // The preloaded groups are filtered by the run's version; the fallback query ignores
            // version and takes any group of the work for this device.
            var taskGroup = groups.FirstOrDefault(x => x.DeviceId == entity.DeviceId);
            if (taskGroup == null)
            {
                taskGroup = await _workTaskGroups.FirstOrDefaultAsync(x => x.WorkId == dto.WorkId && x.DeviceId == entity.DeviceId);
            }
            dto.TaskGroup = ObjectMapper.Map<WorkTaskGroup, TaskGroupDto>(taskGroup);
            // InspectItemCount is the number of tasks designed for the group, not the number
            // recorded.
            var inspectItemCount = tasks.Count(x => x.TaskGroupId == taskGroup?.Id);
            dto.InspectItemCount = inspectItemCount;

            if (statistics != null)
            {
                dto.ImgCount = statistics.ImgCount;
                dto.NoteCount = statistics.NoteCount;
                // Missing items are designed tasks minus recorded items: with 10 tasks and a
                // statistics InspectItemCount of 8, MissItem is 2, and with 3 exceptions
                // NormalCount is 5.
                dto.MissItem = inspectItemCount - statistics.InspectItemCount;
                dto.NormalCount = statistics.InspectItemCount - statistics.ExceptionInspectItemCount;
                dto.AbnormalCount = statistics.ExceptionInspectItemCount;
                dto.DeviceInspectResultStatisticsDto = ObjectMapper.Map<DeviceResultStatistics, DeviceInspectResultStatisticsDto>(statistics);
            }

            if (deviceStatistics != null)
            {
                dto.DeviceStatisticsDto = ObjectMapper.Map<DeviceStatistics, DeviceStatisticsDto>(deviceStatistics);
            }
            var inspectItemResultQuery = inspectItemResults.Where(x => x.DeviceId == entity.DeviceId).ToList();
            foreach (var itemResult in inspectItemResultQuery)
            {
                var taskResult = ObjectMapper.Map<InspectItemResult, InspectItemResultDto>(itemResult);

                if (dto.TaskGroup != null)
                {
                    // 类目作业检查项可以在其它类目执行，所以使用InspectItemId
                    var task = tasks.FirstOrDefault(x => x.TaskGroupId == dto.TaskGroup.Id && x.InspectItemId == taskResult.InspectItemId);
                    if (task == null)
                    { // 非通用检查项使用类目名找
                        // If the group lookup fails, the task is looked up by device and inspect
                        // item across all preloaded tasks; if neither matches, WorkTask is mapped
                        // from a null task.
                        task = tasks.FirstOrDefault(x => x.DeviceId == dto.DeviceId && x.InspectItemId == taskResult.InspectItemId);
                    }
                    var taskDto = ObjectMapper.Map<WorkTask, WorkDesign.Tasks.TaskDto>(task);

                    taskResult.WorkTask = taskDto;
                }
                // This counts all of this device's item results whose Check is Finished; it is
                // recomputed on each pass with the same outcome.
                dto.CheckCount = inspectItemResultQuery.Count(x => x.Check == Exec.WorkResults.CheckStatus.Finished);
                // HasNode matches notes only by InspectItemId, across all devices of the run.
                taskResult.HasNode = inspectResults.Any(x => x.InspectItemId == taskResult.InspectItemId);

                dto.InspectItemResults.Add(taskResult);
            }
            // Item results are ordered by their matched task's SortNum, so the designed task order
            // decides the display order.
            dto.InspectItemResults = dto.InspectItemResults.OrderBy(x => x.WorkTask?.SortNum).ToList();
            return dto;
        }



        private DeviceInspectResultDto MapResult(DeviceInspectResult entity)
        {
            var dto = ObjectMapper.Map<DeviceInspectResult, DeviceInspectResultDto>(entity);

            return dto;
        }


        public async Task<List<DeviceInspectResultDto>> GetDeviceHistoryInspectResultAsync(DeviceHistoryInput input)
        {
            // EndTime is passed through ToEnd, and StartTime is cut to midnight, so both bounds
            // are widened to cover whole days.
            if (input.EndTime != null)
                input.EndTime = input.EndTime.Value.ToEnd();
            if (input.StartTime != null)
                input.StartTime = input.StartTime.Value.Date;

            var devices = await _deviceInspectResultRepository.DeviceHistoryDataAsync(input.DeviceId, input.StartTime, input.EndTime);
            var result = devices.Select(MapDto).ToList();

            // Statistics are loaded for every result of the device, with no date filter, and
            // matched to each result by id below.
            var statistics = await _deviceResultStatisticsRepository.GetListbyDeviceAsync(input.DeviceId);
            var items = await _inspectItemResultRepository.GetListbyDeviceAsync(input.DeviceId, input.StartTime, input.EndTime);
            foreach (var item in result)
            {
                var deviceStatistics = statistics.FirstOrDefault(x => x.DeviceResultId == item.Id);
                if (deviceStatistics != null)
                {
                    item.InspectItemCount = deviceStatistics.InspectItemCount;
                    item.AbnormalCount = deviceStatistics.ExceptionInspectItemCount;
                    item.ImgCount = deviceStatistics.ImgCount;
                    item.NoteCount = deviceStatistics.NoteCount;
                }
                var device = devices.FirstOrDefault(x => x.Id == item.Id);
                // Item results are grouped by calendar day: an item counts toward a result when
                // its InspectTime date equals the result's CreationTime date, so results created
                // on the same day share the same items.
                var deviceItems = items.Where(x => x.InspectTime.Date.Equals(item.CreationTime.Date));
                if (device != null && deviceItems != null)
                {
                    item.CheckCount = deviceItems.Where(x => x.Check == Exec.WorkResults.CheckStatus.Finished).Count();
                    // An item counts as missed when both Result and Status are empty, matching the
                    // test used in SetDeviceResultState.
                    item.MissItem = deviceItems.Where(x => x.Result.IsNullOrEmpty() && x.Status.IsNullOrEmpty()).Count();
                    // NormalCount is what remains after abnormal and missed items: 12 items with 2
                    // abnormal and 3 missed give 7.
                    item.NormalCount = item.InspectItemCount - item.AbnormalCount - item.MissItem;
                }
            }
            return result;
        }



        private DeviceInspectResultDto MapDto(DeviceInspectResult result)
        {
            var dto = ObjectMapper.Map<DeviceInspectResult, DeviceInspectResultDto>(result);
            return dto;
        }


        /// <summary>
        /// 创建设备检查详情
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize("WorkDesignWorkExec.Create")]
        [UnitOfWork]
        public async Task<DeviceInspectDetailDto> CreateInspectDetailAsync(DeviceInspectDetailCreateDto input)
        {
            // This id serves as both the detail's key and the WorkResultIdentity of its notes,
            // which links the notes to the detail.
            var deviceResultId = GuidGenerator.Create();
            var entity = new DeviceInspectDetail(deviceResultId, input.AssetId, input.AssetName, input.AssetOption, input.AssetOptionGroupId,
               input.UserId, input.StartTime, input.CompanionUsersId, input.FinishTime, input.Remark, input.RemarkImages, input.ForwardTo,
               CurrentTenant.Id);
            // Here, unlike CreateInnerAsync, a forward list alone is enough to create the
            // detail-level note.
            if (!input.Remark.IsNullOrEmpty() || !input.RemarkImages.IsNullOrEmpty() || !input.ForwardTo.IsNullOrEmpty())
            {
                // Notes are saved right away through the note service, inside the same unit of
                // work as the detail.
                await _inspectResultAppService.CreateAsync(new CreateInspectResultDto
                {
                    WorkId = null,
                    WorkName = "",
                    DeviceId = input.AssetId,
                    DeviceName = input.AssetName,
                    InspectItemId = default,
                    InspectItemName = "",
                    Text = input.Remark,
                    FileTokens = input.RemarkImages,
                    CopyToUserIdStrs = input.ForwardTo,
                    NoteType = NoteType.Work,
                    WorkResultIdentity = deviceResultId
                });
            }

            if (input.InspectItemDetails != null && input.InspectItemDetails.Any())
            {
                var inspectItemDetails = new List<InspectItemDetail>();
                foreach (var dto in input.InspectItemDetails)
                {
                    var detailMap = CreateItemDetailMap(dto);
                    inspectItemDetails.Add(detailMap);
                }
                // Item details are attached to the aggregate and inserted with it, rather than
                // through a separate repository.
                entity.AddInspectItemDetail(inspectItemDetails);

            }
            var res = await _deviceInspectDetailRepository.InsertAsync(entity);

            // Item-level notes are created after the detail insert and carry the item's
            // InspectItemId; a null InspectItemDetails list yields no notes.
            foreach (var dto in input.InspectItemDetails ?? Enumerable.Empty<InspectItemDetailCreateDto>())
            {
                if (!dto.Remark.IsNullOrEmpty() || !dto.RemarkImages.IsNullOrEmpty() || !dto.ForwardTo.IsNullOrEmpty())
                {
                    await _inspectResultAppService.CreateAsync(new CreateInspectResultDto
                    {
                        WorkId = null,
                        WorkName = "",
                        DeviceId = input.AssetId,
                        DeviceName = input.AssetName,
                        InspectItemId = dto.InspectItemId,
                        InspectItemName = dto.InspectItemName,
                        Text = dto.Remark,
                        FileTokens = dto.RemarkImages,
                        CopyToUserIdStrs = dto.ForwardTo,
                        NoteType = NoteType.Work,
                        WorkResultIdentity = deviceResultId
                    });
                }
            }

            return DetailMap(res);
        }

        /// <summary>
        /// A null detail yields an empty DTO instead of null; SubmitTime is taken from the entity's
        /// CreationTime.
        /// </summary>
        private DeviceInspectDetailDto DetailMap(DeviceInspectDetail? detail)
        {
            if (detail != null)
            {
                var inspectItemDetails = new List<InspectItemDetailDto>();
                if (detail.InspectItemDetails != null && detail.InspectItemDetails.Any())
                {
                    foreach (var itemDetail in detail.InspectItemDetails)
                    {
                        var item = ObjectMapper.Map<InspectItemDetail, InspectItemDetailDto>(itemDetail);
                        inspectItemDetails.Add(item);
                    }
                }


                var resultDto = ObjectMapper.Map<DeviceInspectDetail, DeviceInspectDetailDto>(detail);
                resultDto.InspectItemDetails = inspectItemDetails;
                resultDto.SubmitTime = detail.CreationTime;
                return resultDto;
            }
            return new DeviceInspectDetailDto();
        }

        /// <summary>
        /// A null input produces an empty InspectItemDetail, so every entry in the input list still
        /// yields one entity.
        /// </summary>
        private InspectItemDetail CreateItemDetailMap(InspectItemDetailCreateDto detail)
        {
            if (detail != null)
            {
                var itemDetail = new InspectItemDetail(GuidGenerator.Create(), detail.AssetId, detail.InspectItemId, detail.InspectItemName, detail.UnitName, detail.MaxLimit, detail.MinLimit, detail.InspectGroupResultId, detail.Latitude, detail.Longitude, detail.Value, detail.Remark, detail.RemarkImages, detail.ForwardTo, detail.Importance, detail.InspectTime, CurrentTenant.Id);
                return itemDetail;
            }
            return new InspectItemDetail();

        }


        [Authorize("WorkDesignWorkExec.Check")]
        [UnitOfWork]
        public async Task CheckAsync(Exec.WorkResults.CheckInput input)
        {
            // All five identifiers must be present; if any is missing, a user-friendly error is
            // thrown before anything is read.
            if (input.WorkResultIdentity.Equals(Guid.Empty) || input.WorkId == null || input.WorkName.IsNullOrEmpty() || input.DeviceId == null || input.DeviceName.IsNullOrEmpty())
            {
                throw new JalrizoUserFriendlyException(ErrorDescriber.ParamIsNull);
            }
            // Only abnormal item results of this device in this run are marked as checked; normal
            // items are left unchanged.
            var taskResults = (await _inspectItemResultRepository
                .GetListbyIdentityAsync(input.WorkResultIdentity, null, input.DeviceId)).Where(x => x.IsAbnormal());
            foreach (var result in taskResults)
            {
                result.SetCheck(true);
                await _inspectItemResultRepository.UpdateAsync(result);
            }

            //创建跟进记录
            var workDevice = input.WorkName + "/" + input.DeviceName;
            var note = new Jalrinix.StandardWork.Exec.InspectResults.InspectResult(GuidGenerator.Create(), input.WorkResultIdentity, workDevice,
                null, input.WorkName, input.DeviceId, input.DeviceName,
                null, "", null, CurrentTenant.Id);
            note.SetType(NoteType.System);
            // The false argument turns off autosave, so the note is written when the unit of work
            // completes, together with the item updates.
            await _inspectResultRepository.InsertAsync(note, false);
        }





        public async Task<DeviceInspectResultDto> GetLastResultAsync(Guid deviceId)
        {
            // Fetches the device's most recent result; the item results below belong to that
            // result's run.
            var deviceResult = await _deviceInspectResultRepository.FindLastAsync(deviceId);
            var deviceResultDto = ObjectMapper.Map<DeviceInspectResult, DeviceInspectResultDto>(deviceResult);
            if (deviceResult == null)
            {
                return null;
            }

            // Item results are filtered by device and by the latest run's identity, sorted by
            // InspectTime; the 100 and 0 arguments bound the page that is returned.
            var inspectItemResults = await _inspectItemResultRepository.GetListAsync(null, deviceId, deviceResult.WorkResultIdentity, null, "InspectTime", "", 100, 0);
            deviceResultDto.InspectItemResults = inspectItemResults.Select(x => ObjectMapper.Map<InspectItemResult, InspectItemResultDto>(x)).ToList();
            return deviceResultDto;
        }

    }
}
