using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Jalrinix.AbpExtensions.Users;
using Jalrinix.AbpExtensions.Users.Mapping;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Threading;
using Volo.Abp.Uow;

namespace Jalrinix.StandardWork.Exec.InspectResults
{
    [Authorize]
    public class InspectResultAppService :
        ExecAppService, IInspectResultAppService
    {
        protected IInspectResultRepository Repository { get; set; }
        protected IUserMapper UserMapper { get; set; }

        public InspectResultAppService(IInspectResultRepository inspectResultRepository, IUserMapper userMapper)
        {
            Repository = inspectResultRepository;
            UserMapper = userMapper;
        }


        /// <summary>
        /// Not exposed as a remote endpoint. It builds the entity with its children but does not
        /// save it.
        /// </summary>
        [RemoteService(false)]
        public InspectResult CreateEntity(CreateInspectResultDto input)
        {
            // The id is generated before the children are added so that the file and copy-to-user
            // rows carry it as InspectResultId.
            var result = new InspectResult(GuidGenerator.Create(), input.WorkResultIdentity, input.Text, input.WorkId, input.WorkName,
                input.DeviceId, input.DeviceName, input.InspectItemId, input.InspectItemName, input.ParentId, CurrentTenant.Id);
            result.SetType(input.NoteType);
            foreach (var copyToUserId in input.CopyToUserIdStrs.ParseUserIds())
            {
                result.CopyToUser(copyToUserId);
            }

            foreach (var fileToken in input.FileTokens.UnJoinToArray(','))
            {
                result.SetFile(fileToken);
            }

            return result;
        }

        [Authorize("WorkDesignWorkExec.Create")]
        [UnitOfWork]
        public async Task<InspectResultDto> CreateAsync(CreateInspectResultDto input)
        {
            var entity = CreateEntity(input);
            // Saving immediately makes database errors surface here rather than when the unit of
            // work ends.
            var result = await Repository.InsertAsync(entity, true);
            return MapResult(result);
        }

        [Authorize("WorkDesignWorkExec.Delete")]
        public async Task DeleteAsync(Guid id)
        {
            await Repository.DeleteAsync(id);
        }

        public async Task<InspectResultDto> GetAsync(Guid id)
        {
            // A missing id returns null from FindAsync, and MapResult passes that through, so the
            // caller gets null instead of an exception.
            var result = await Repository.FindAsync(id);
            return MapResult(result);
        }

        public async Task<PagedResultDto<InspectResultDto>> GetListAsync(GetInspectResultInput input)
        {
            // Sorting is fixed to newest first. The count below uses the same filters without
            // paging, so the total matches the pages.
            var items = await Repository.GetListAsync(input.WorkId, input.DeviceId, input.InspectItemId, input.WorkResultIdentity,
                input.NodeType, "CreationTime desc", input.MaxResultCount, input.SkipCount);
            var totalCount = await Repository.GetCountAsync(input.WorkId, input.DeviceId, input.InspectItemId, input.WorkResultIdentity,
                input.NodeType);
            var mapResult = items.Select(x => MapResult(x)).ToList();
            return new PagedResultDto<InspectResultDto>(totalCount, mapResult);
        }
        [Obsolete]
        public async Task<InspectResultDto> UpdateAsync(Guid id, UpdateInspectResultDto input)
        {
            
            return null;
        }

        /// <summary>
        /// Null in gives null out. User lookups block synchronously, so mapping a list costs one
        /// round of lookups per item.
        /// </summary>
        private InspectResultDto MapResult(InspectResult entity)
        {
            if (entity == null) return null;

            var result = ObjectMapper.Map<InspectResult, InspectResultDto>(entity);
            if (entity.CreatorId != null)
            {
                result.User = UserMapper.MapByIdAsync(entity.CreatorId.Value).Result;
            }

            if (entity.FileTokens != null)
                result.FileTokens = entity.FileTokens.Select(x => x.FileToken).ToList();
            // With no copy-to users the lookup is skipped and CopyToUsers keeps the DTO default.
            if (entity.CopyToUsers != null && entity.CopyToUsers.Any())
            {
                result.CopyToUsers = AsyncHelper.RunSync(() =>
                    UserMapper.MapByIdsAsync(entity.CopyToUsers.Select(x => x.UserId).ToArray()));
            }

            return result;
        }

        public async Task<List<IGrouping<DateTime, InspectResultDto>>> GetCheckListAsync(GetInspectResultInput input)
        {
            // When no note type is given this filters on 工作结果 (0), whereas GetListAsync then
            // applies no type filter.
            var entities = await Repository.FindListbyIdAsync(input.WorkResultIdentity, input.WorkId, input.DeviceId, input.InspectItemId, input.NodeType ?? NoteType.工作结果);
            var result = entities.Select(x => MapResult(x)).ToList();
            // Items are grouped by calendar day of CreationTime, newest day first. Within a day
            // they keep the repository's newest-first order.
            var groupedItems = result.GroupBy(x => x.CreationTime.Date).OrderByDescending(x => x.Key).ToList();
            return groupedItems;
        }
    }
}
