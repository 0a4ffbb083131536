/*
 * Records the result of each inspected item during a work execution, along with optional remark
 * notes and repair notes, and lets results be checked and rewritten later. CreateEntityAsync
 * builds an unsaved result and appends notes to lists the caller passes in. CreateAsync saves the
 * result through the manager and then inserts those lists. CreateBatchAsync loads the results
 * already stored once and skips items already recorded. CheckAsync marks a result as checked and
 * writes a check note. RewriteResultAsync changes a value inside its own unit of work, logs the
 * old and new values in a note, recomputes the device's status and then queues a statistics job.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Entities;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Users;
using Volo.Abp;
using Jalrinix.AbpExtensions.AppUser;
using Microsoft.Extensions.Logging;
using Jalrinix.StandardWork.WorkDesign.Works;
using Jalrinix.StandardWork.WorkDesign.Tasks;
using Jalrinix.StandardWork.WorkDesign.TaskGroups;
using Volo.Abp.Uow;
using Jalrinix.StandardWork.Exec.InspectResults;
using Jalrinix.StandardWork.Exec.InspectItem;
using Jalrinix.StandardWork.Exec.WorkResults;
using Volo.Abp.BackgroundJobs;
using System.IO;
using AutoMapper.Internal.Mappers;
using Volo.Abp.EventBus.Distributed;
using Jalrinix.StandardWork.Exec.Statistics;

using System.Data.Common;
using Jalrinix.StandardWork.Exec.DeviceResults;
using Volo.Abp.Domain.Entities.Auditing;
using System.Linq.Expressions;
using Jalrinix.AbpExtensions.ErrorCodes;
using Jalrinix.Utility.Date;
using System.Linq.Dynamic.Core;

namespace Jalrinix.StandardWork.Exec.InspectItemResults
{
    /// <summary>
    /// Every method needs an authenticated user; the write methods also demand a named permission.
    /// </summary>
    [Authorize]
    public class InspectItemResultAppService:ExecAppService, IInspectItemResultAppService
    {
        private readonly Result.IInspectItemResultRepository _repository;
        private readonly Result.IInspectItemResultManager _inspectItemResultManager;
        /// <summary>
        /// The concrete service is injected only so that CreateEntityAsync can use its CreateEntity
        /// to build remark notes.
        /// </summary>
        private readonly InspectResultAppService _inspectResultAppService;

        private readonly IInspectResultRepository _inspectResultRepository;
        private readonly IWorkRepository _workRepository;
        private readonly IWorkResultRepository _workResultRepository;

        private readonly IInspectItemEventRepairNoteRepository _inspectItemEventRepairNotes;
        private readonly IWorkTaskRepository _workTaskRepository;
        private readonly IWorkTaskGroupRepository _workTaskGroupRepository;
        private readonly IStatisticHandlerManager _statisticHandlerManager;
        private readonly Result.IDeviceInspectResultRepository _deviceInspectResultRepository;
        private readonly IWorkAppService _workAppService;
        private readonly IWorkResultProvider _workResultProvider;

        /// <summary>
        /// Used only by RewriteResultAsync, which queues statistics recalculation once a rewrite is
        /// committed.
        /// </summary>
        protected IBackgroundJobManager BackgroundJobManager { get; private set; }

        public InspectItemResultAppService(
            IWorkAppService workAppService,
            IWorkRepository workRepository,
            InspectResultAppService inspectResultAppService,
            Result.IInspectItemResultRepository repository,
            Result.IInspectItemResultManager inspectItemResultManager,
            IInspectResultRepository inspectResultRepository,
            IWorkResultRepository workResultRepository,
            IInspectItemEventRepairNoteRepository inspectItemEventRepairNotes,
            IWorkTaskRepository workTaskRepository,
            IWorkTaskGroupRepository workTaskGroups,
            IStatisticHandlerManager statisticHandlerManager,
            Result.IDeviceInspectResultRepository deviceInspectResultRepository,
            IBackgroundJobManager backgroundJobManager,
            IWorkResultProvider workResultProvider
            )
        {
            _workAppService = workAppService;
            _workRepository = workRepository;
            _inspectResultAppService = inspectResultAppService;
            _repository = repository;
            _inspectItemResultManager = inspectItemResultManager;
            _inspectResultRepository = inspectResultRepository;
            _workResultRepository = workResultRepository;
            _inspectItemEventRepairNotes = inspectItemEventRepairNotes;
            _workTaskRepository = workTaskRepository;
            _workTaskGroupRepository = workTaskGroups;
            _statisticHandlerManager = statisticHandlerManager;
            _deviceInspectResultRepository = deviceInspectResultRepository;
            BackgroundJobManager = backgroundJobManager;
            _workResultProvider = workResultProvider;
        }


        /// <summary>
        /// Nothing is saved here. The notes and repairNotes lists are outputs that the caller must
        /// insert after the returned result is stored, since a repair note keeps the result's Id.
        /// Returns null when no work matches WorkId and WorkflowId.
        /// </summary>
        public async Task<Result.InspectItemResult> CreateEntityAsync(InspectItemResultCreateDto input,List<InspectResult> notes,List<InspectItemEventRepairNote> repairNotes)
        {
            var work = await _workAppService.FindAsync(input.WorkId, input.WorkflowId);
            if (work == null)
            {
                // Callers must test for null; CreateAsync skips every insert in that case.
                return null!;
            }

            var result = new Result.InspectItemResult(GuidGenerator.Create(),
                input.WorkId,
                input.InspectItemId,
                input.InspectItemName,
                input.InspectTime,
                input.Result,
                input.Status,
                input.UnitName,
                input.MinLimit,
                input.MaxLimit,
                input.ImportanceLevel,
                input.DeviceId,
                input.WorkResultIdentity,
                input.Gps,
                input.Rewrite,
                CurrentTenant.Id);


            // Marks a submission with neither a value nor a status as Empty. The Remote check
            // below runs later and overrides this, so an empty item on a realtime task ends up
            // Remote.
            if (input.Result.IsNullOrEmpty() && input.Status.IsNullOrEmpty())
            {
                result.ResultType = InspectItemResultType.Empty;
            }

            // The task group is looked up by the work's current version and the device. If none is
            // found, DataType stays unset and ResultType is never set to Remote here.
            var taskGroup = await _workTaskGroupRepository.FindAsync(work.Id, work.Current.Version, input.DeviceId);
            if (taskGroup != null)
            {
                var task = await _workTaskRepository.FindByGroupAsync(taskGroup.Id, input.InspectItemId);

                result.DataType = task?.DataType;
                // A missing task makes both tests false. Realtime tasks and patrol tasks produce
                // Remote results.
                if ((task?.Realtime ?? false) || task?.BaseType == InspectItemBaseType.patrol)
                {
                    result.ResultType = InspectItemResultType.Remote;
                }

            }

            //创建备注---
            if (!input.Remark.IsNullOrWhiteSpace() || !input.RemarkImages.IsNullOrWhiteSpace())
            {
                // A remark note is built when there is either text or images. DeviceName is left
                // empty, and the note is only added to the caller's list.
                var note = _inspectResultAppService.CreateEntity(new InspectResults.CreateInspectResultDto
                {
                    WorkId = input.WorkId,
                    WorkName = work.Title,
                    DeviceId = input.DeviceId,
                    DeviceName="",
                    InspectItemId = input.InspectItemId,
                    InspectItemName = input.InspectItemName,
                    Text = input.Remark,
                    FileTokens = input.RemarkImages,
                    CopyToUserIdStrs = input.ForwardTo,
                    NoteType = InspectResults.NoteType.备注,
                    WorkResultIdentity = input.WorkResultIdentity
                });

                notes.Add(note);

            }

            if (input.RepairNote != null)
            {
                // The repair note is tied to the new result through result.Id, which is generated
                // before anything is saved, and it records the current user's id.
                var repairNote = new InspectItemEventRepairNote(GuidGenerator.Create(), CurrentUser.GetId(), input.WorkResultIdentity, input.InspectItemId, result.Id,
                    input.RepairNote.Remark, input.RepairNote.RemarkImages, input.RepairNote.ForwardTo);
                repairNotes.Add(repairNote);
            }

            return result;
        }

        /// <summary>
        /// The result is saved first, then the remark notes, then the repair notes. The notes are
        /// inserted only when the entity exists and the lists are non-empty.
        /// </summary>
        [Authorize("WorkDesignWorkExec.Create")]
        public async Task<InspectItemResultDto> CreateAsync(InspectItemResultCreateDto input)
        {
            try
            {
                List<InspectResult> notes = new List<InspectResult>();
                List<InspectItemEventRepairNote> repairNotes = new List<InspectItemEventRepairNote>();
                var entity = await CreateEntityAsync(input, notes, repairNotes);
                if(entity != null)
                {
                    await _inspectItemResultManager.CreateAsync(entity);

                    if (!notes.IsNullOrEmpty())
                    {
                        await _inspectResultRepository.InsertManyAsync(notes, autoSave: true);
                    }

                   
                    if (!repairNotes.IsNullOrEmpty())
                    {
                        await _inspectItemEventRepairNotes.InsertManyAsync(repairNotes, autoSave: true);
                    }
                }


                return MapResult(entity!);
             
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown, so the caller still sees the failure.
                Logger.LogError($"写入检查项结果错误！");
                Logger.LogException(ex);
                throw;
            }
           
        }

        /// <summary>
        /// Runs in a unit of work, which the per-item CreateAsync calls take part in.
        /// </summary>
        [Authorize("WorkDesignWorkExec.Create")]
        [UnitOfWork]
        public async Task CreateBatchAsync(IList<InspectItemResultCreateDto> input)
        {
           
            // Null or empty input returns at once without touching the repository.
            if (input == null || !input.Any())
            {
                return;
            }

            var first = input.FirstOrDefault();

            // Existing results are fetched once, keyed on the first item's WorkResultIdentity. The
            // list is not refreshed inside the loop, so two input items with the same identity and
            // item id both reach CreateAsync.
            var currentResults = await _repository.GetListByResultAsync(first.WorkResultIdentity);
       
            foreach (var item in input)
            {

                Logger.LogInformation($"提交检查项结果：{item.InspectItemId}:{item.WorkResultIdentity}");

                // An item is created only when its identity and item id pair is not already
                // stored. For example, if item A exists and the input is [A, B], only B is
                // created.
                if (!currentResults.Any(x => x.WorkResultIdentity == item.WorkResultIdentity
                && x.InspectItemId == item.InspectItemId))
                {
                    await CreateAsync(item);
                }
              
            }
        }

        [Authorize("WorkDesignWorkExec.Delete")]
        public async Task DeleteAsync(Guid id)
        {
            await _inspectItemResultManager.DeleteAsync(id);
        }

        public async Task<InspectItemResultDto> GetAsync(Guid id)
        {
          
            // Goes through the manager rather than the repository; the found entity is passed
            // straight to the mapper.
            var entity = await _inspectItemResultManager.FindAsync(id);

            return MapResult(entity);
        }

        public async Task<IList<InspectItemResultDto>> GetInspectItemHistoryResultAsync(GetHistoryDto dto)
        {
            // Loads every result for the item, sorted by InspectTime, with no paging (int.MaxValue
            // taken, none skipped). The date range is then applied in memory.
            var entities = await _repository.GetListAsync(null, null, null, inspectItemId: dto.InspectItemId, sorting: nameof(InspectItemResultDto.InspectTime), filter: "", int.MaxValue, 0);

            if (dto.Start != null)
            {
                // Only the date part of Start is used, so a Start of 10:30 still includes results
                // from midnight that day.
                entities = entities.Where(x => x.InspectTime >= dto.Start.Value.Date).ToList();
            }

            if (dto.End != null)
            {
                // The End bound goes through ToEnd before comparing, rather than using the raw End
                // value.
                entities = entities.Where(x => x.InspectTime <= dto.End.Value.ToEnd()).ToList();
            }

            return entities.Select(x => MapResult(x)).ToList();
        }
        public async Task<PagedResultDto<InspectItemResultDto>> GetListAsync(GetInspectItemResultsInput input)
        {
            // Paging and sorting are passed to the repository. The count below uses the same work,
            // device, identity and filter arguments, so the total matches the paged query.
            var items = await _repository.GetListAsync(input.WorkId, input.DeviceId, input.WorkResultIdentity, inspectItemId: null,
                sorting: input.Sorting, filter:input.Filter,input.MaxResultCount, input.SkipCount);

            var count = await _repository.GetCountAsync(input.WorkId, input.DeviceId,input.WorkResultIdentity, input.Filter);

            return new PagedResultDto<InspectItemResultDto>(count, items.Select(x => MapResult(x)).ToList());
        }

        /// <summary>
        /// Guarded by the Create permission. An unknown id skips both the entity update and the
        /// manager update.
        /// </summary>
        [Authorize("WorkDesignWorkExec.Create")]
        public async Task<InspectItemResultDto> UpdateAsync(Guid id, InspectItemResultUpdateDto input)
        {
            var entity = await _repository.FindAsync(id);

            if (entity != null)
            {
                 entity.Update(input.InspectItemId, input.Result, input.Status, input.UnitName, input.MinLimit,
                 input.MaxLimit, input.ImportanceLevel,input.DeviceId, input.WorkResultIdentity,input.Gps,input.Rewrite);
                await _inspectItemResultManager.UpdateAsync(entity);
            } 

            return MapResult(entity!);

        }

        private InspectItemResultDto MapResult(Result.InspectItemResult entity)
        {
           // All DTO shaping for the read and write methods goes through this one mapping.
           return ObjectMapper.Map<Result.InspectItemResult, InspectItemResultDto>(entity);
        }

        [Authorize("WorkDesignWorkExec.Check")]
        [UnitOfWork]
        public async Task<InspectItemResultDto> CheckAsync(CheckInput input)
        {

            // Every identifying field is required, and an empty Guid counts as a missing
            // WorkResultIdentity.
            if(input.WorkResultIdentity.Equals(Guid.Empty) || input.WorkId == null || input.WorkName.IsNullOrEmpty() || input.DeviceId == null || input.DeviceName.IsNullOrEmpty()
                || input.InspectItemId == null || input.InspectName.IsNullOrEmpty())
            {
                throw new JalrizoUserFriendlyException(ErrorDescriber.ParamIsNull);
            }

            // The lookup uses the pair of item id and work result identity, not the result's own
            // Id.
            var item = await _repository.FindAsync(input.InspectItemId.Value, input.WorkResultIdentity);
            if (item == null)
            {
                throw new EntityNotFoundException(typeof(Result.InspectItemResult), input.InspectItemId);
            }

            // Only unchecked results get the check flag and a 核查 note, so checking the same item
            // again adds no second note.
            if (item.Check == CheckStatus.UnChecked)
            {
                item.SetCheck(true,input.Remark);
                var note = new InspectResult(GuidGenerator.Create(),
                    input.WorkResultIdentity, input.Remark, input.WorkId,
                    input.WorkName, input.DeviceId, input.DeviceName,
                    input.InspectItemId, input.InspectName, 
                    null,
                    CurrentTenant.Id
                    );
                note.SetType(NoteType.核查);
                await _inspectResultRepository.InsertAsync(note);

            }

            // Runs in every case, so an item that was already checked is saved unchanged and
            // returned.
            var entity = await _repository.UpdateAsync(item);


            return MapResult(entity);
        }

        /// <summary>
        /// AllNum counts the abnormal results for this identity, narrowed by the device argument.
        /// CheckNum counts those whose Check is None. For example, with three abnormal results of
        /// which one has None, AllNum is 3 and CheckNum is 1.
        /// </summary>
        public async Task<CheckDto> GetCheckCountAsync(CheckInput input)
        {

            var items = await _repository.GetListbyIdentityAsync(input.WorkResultIdentity, deviceId: input.DeviceId);

            var count = items.Where(x => x.IsAbnormal() && x.Check == CheckStatus.None).Count();
            var all = items.Where(x => x.IsAbnormal()).Count();
         
           
            return new CheckDto
            {
                AllNum = all,
                CheckNum = count
            };
        }


        [Authorize("WorkDesignWorkExec.Rewrite")]
        public async Task<WorkResultDto> RewriteResultAsync(RewriteResultDto input)
        {

            // When no work result is found, the current view from the provider is returned and
            // nothing is changed.
            var workResult = await _workResultRepository.FindByIdentifier(input.WorkResultIdentity);

            if (workResult == null)
            {
                return await _workResultProvider.GetByResultIdentifierAsync(input.WorkResultIdentity);
            }

         


            // Begin(true) starts a separate unit of work whose commit at CompleteAsync happens
            // before the job is queued and the result is reread.
            using (var uow = UnitOfWorkManager.Begin(true))
            {

                // Results that are already approved reject any rewrite.
                if (workResult.WorkExecStatus == WorkflowStatus.Approved)
                {
                    throw new UserFriendlyException("当前结果已经审核完成，不允许重写值");
                }

                // If the item result is missing, nothing is written, but the statistics job below
                // is still queued.
                var inspectItemResult = await _repository.FindAsync(input.InspectItemId, input.WorkResultIdentity);

                if (inspectItemResult != null)
                {
                    // The note keeps empty work and device names. Rewrite must run before
                    // SetResult, because it reads the old value from inspectItemResult.Result.
                    var noteResult = new InspectResult(GuidGenerator.Create(), input.WorkResultIdentity, input.Remark, inspectItemResult.WorkId, "", inspectItemResult.DeviceId, "", input.InspectItemId, inspectItemResult.InspectItemName, null, CurrentTenant.Id);

                    noteResult.Rewrite(inspectItemResult.Result, input.Result);

                    await _inspectResultRepository.InsertAsync(noteResult, autoSave: true);

                    inspectItemResult.SetResult(input.Result);
                    inspectItemResult.Rewrite = true;
                    inspectItemResult.SetImportanceLevel(input.ImportanceLevel);

                    await _repository.UpdateAsync(inspectItemResult, autoSave: true);

                    // The device-level result is matched on the same identity and device as the
                    // rewritten item.
                    var deviceResult = await _deviceInspectResultRepository.FindAsync(x => x.WorkResultIdentity == inspectItemResult.WorkResultIdentity && x.DeviceId == inspectItemResult.DeviceId);

                    // An abnormal new value makes the device Abnormal at once. A normal value
                    // makes the device Normal only when none of its other item results is
                    // abnormal.
                    if (inspectItemResult.IsAbnormal())
                    {
                        deviceResult!.SetResultStatus(ResultStatus.Abnormal);

                    } else
                    {
                        // The rewritten row itself is left out, so only the device's other items
                        // decide. For example, if another item is still abnormal, the device stays
                        // Abnormal.
                        var list = await (await _repository.GetQueryableAsync()).Where(x => x.WorkResultIdentity == inspectItemResult.WorkResultIdentity && x.DeviceId == inspectItemResult.DeviceId && x.Id != inspectItemResult.Id).ToDynamicListAsync<Result.InspectItemResult>();

                        // The other items are judged by their ImportanceLevel through the helper,
                        // while the rewritten item uses its own IsAbnormal.
                        if (!list.Any(x => InspectItemResultHelper.isAbnormal(x.ImportanceLevel)))
                        {
                            Logger.LogWarning("设备修改为正常！");
                            deviceResult!.SetResultStatus(ResultStatus.Normal);
                        }

                    }

                    await _deviceInspectResultRepository.UpdateAsync(deviceResult!, autoSave: true);
                }

                await uow.SaveChangesAsync();

                await uow.CompleteAsync();
            }


            // Maps the work result that was loaded before the unit of work began. Affirm is false
            // in the job arguments.
            var item = ObjectMapper.Map<WorkResult, WorkResultSto>(workResult);

            await BackgroundJobManager.EnqueueAsync(new WorkResultStatisticBackgroundJobArgs(item) { Affirm = false }, BackgroundJobPriority.Normal);


            // Read again after the commit, so the returned view reflects the rewrite.
            return await _workResultProvider.GetByResultIdentifierAsync(input.WorkResultIdentity);
        }

    }
}
