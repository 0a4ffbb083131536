/*
 * Stores and lists inspection item results for the current tenant through the record repository.
 * Saving is an upsert keyed by item name and inspect time: a matching stored record is updated in
 * place, otherwise a newly built one is inserted. Listing filters by a date range and item names
 * and maps each record to its DTO.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.Common.Abstractions.SeverityLevels;
using Jalrinix.StandardWork.Exec.InspectItem;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Volo.Abp.Data;

namespace Jalrinix.StandardWork.Exec.InspectItemResults
{
    public class InspectItemResultRecordAppService : ExecAppService, IInspectItemResultRecordAppService
    {

        private readonly IInspectItemResultRecordRepository _inspectItemResultRecordRepository;

        public InspectItemResultRecordAppService(IInspectItemResultRecordRepository inspectItemResultRecordRepository) {

            _inspectItemResultRecordRepository = inspectItemResultRecordRepository;
        }
        /// <summary>
        /// 保存结果
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<InspectItemResultRecordDto> CreateAsync(CreateInspectItemResultRecordDto input) {

            // The new record gets a fresh Guid, the enum name of ImportanceLevel.Unqualified as
            // its level text and the current tenant id; it is built before the lookup so its
            // InspectTime feeds the search, and it is discarded when a match exists.
            var record = new InspectItemResultRecord(GuidGenerator.Create(), input.InspectItemName,
                input.Result, input.InspectTime, typeof(ImportanceLevel).GetEnumName(ImportanceLevel.Unqualified),
                null, null, null, "", input.UnitName, input.MinLimit, input.MaxLimit, false, CurrentTenant.Id);
            var entity = await _inspectItemResultRecordRepository.FindAsync(input.InspectItemName, record.InspectTime);
            if (entity != null)
            {
                //修改
                entity.Update(input.InspectItemName, input.Result, input.InspectTime,
                    typeof(ImportanceLevel).GetEnumName(ImportanceLevel.Unqualified),
                    null, null, null, "", input.UnitName, input.MinLimit, input.MaxLimit);
                await _inspectItemResultRecordRepository.UpdateAsync(entity);
                // Returns the updated stored entity, so the caller sees its existing Id rather
                // than the new record's.
                return ObjectMapper.Map<InspectItemResultRecord, InspectItemResultRecordDto>(entity);
            } else
            {
                await _inspectItemResultRecordRepository.InsertAsync(record);
            }
            return ObjectMapper.Map<InspectItemResultRecord, InspectItemResultRecordDto>(record);
        }
        /// <summary>
        /// 根据检查项名称时间获取列表
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<Volo.Abp.Application.Dtos.ListResultDto<InspectItemResultRecordDto>> GetListAsync(
            GetInspectItemResultRecordInput input)
        {
            // Both bounds are cut to midnight, so a time of 14:30 becomes 00:00 of the same day;
            // the maximum is passed before the minimum.
            var result = await _inspectItemResultRecordRepository.GetListByNamesAsync(input.MaxTime.Date,
                input.MinTime.Date, input.Names);
            return new Volo.Abp.Application.Dtos.ListResultDto<InspectItemResultRecordDto>(result.Select(x =>
            {
   
                return ObjectMapper.Map<InspectItemResultRecord, InspectItemResultRecordDto>(x);
            }).ToList());
        }
    }
}
