/*
 * Serves inspection statistics: totals for one device, recent inspect item results with the names
 * of their executors, summed work result statistics for a period, and a paged search of work
 * results. Each method queries the injected read-only repositories and then aggregates or maps the
 * rows into DTOs. Executor names come from loading a work result's ExecUsers collection through
 * the writable repository and resolving the user ids with UserMapper. Apart from the injected
 * repositories, no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.AbpExtensions.Users;
using Jalrinix.AbpExtensions.Users.Mapping;
using Jalrinix.Common.Abstractions.SeverityLevels;
using Jalrinix.StandardWork.Exec.Device;
using Jalrinix.StandardWork.Exec.DeviceInspectResults;
using Jalrinix.StandardWork.Exec.InspectItem;
using Jalrinix.StandardWork.Exec.InspectItemResults;
using Jalrinix.StandardWork.Exec.Result;
using Jalrinix.StandardWork.Exec.WorkResults;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.StandardWork.Exec.OpenData
{
    public class OpenDataAppService : ExecAppService, IOpenDataAppService
    {

        private readonly IWorkResultReadOnlyRepository _workResultReadOnlyRepository;
        /// <summary>
        /// Used only to call EnsureCollectionLoadedAsync for ExecUsers, which the read-only queries
        /// do not populate here.
        /// </summary>
        private readonly IWorkResultRepository _workResultRepository;
        private readonly IDeviceInspectResultReadOnlyRepository _deviceInspectResultReadOnlyRepository;
        private readonly IInspectItemResultReadOnlyRepository _inspectItemResultReadOnlyRepository;



        public OpenDataAppService(IWorkResultRepository workResultRepository,
            IWorkResultReadOnlyRepository workResultReadOnlyRepository,
            IDeviceInspectResultReadOnlyRepository deviceInspectResultReadOnlyRepository,
            IInspectItemResultReadOnlyRepository inspectItemResultReadOnlyRepository)
        {
            _workResultRepository = workResultRepository;
            _workResultReadOnlyRepository = workResultReadOnlyRepository;
            _deviceInspectResultReadOnlyRepository = deviceInspectResultReadOnlyRepository;
            _inspectItemResultReadOnlyRepository = inspectItemResultReadOnlyRepository;
        }

        public async Task<DeviceStatisticHistoryDto> GetDeviceStatisticsAsync(Guid deviceId)
        {
            // Each device inspect result counts as one check, so CheckTimes is the number of rows
            // returned.
            var deviceResults = await _deviceInspectResultReadOnlyRepository.GetListAsync(deviceId);
            // Passes 0 and int.MaxValue so the whole result list for the device comes back in one
            // call, as the counts below require.
            var inspectItemResults = await _inspectItemResultReadOnlyRepository.GetListAsync(deviceId, 0, int.MaxValue);
            var lastItem = inspectItemResults.LastOrDefault();
            var firstItem = inspectItemResults.FirstOrDefault();


            var result = new DeviceStatisticHistoryDto();
            result.CheckTimes = deviceResults.Count;
            result.InspectItemCount = inspectItemResults.Count;
            result.ExceptionalInspectItemCount = inspectItemResults.Count(x => x.IsAbnormal());
            // Gives the span in hours from the last listed item back to the first, so it is
            // positive only when the list is ordered newest first; for example 10:00 minus 07:30
            // gives 2.5. An empty list gives 0.
            result.Duration = firstItem != null && lastItem != null ? (firstItem.InspectTime - lastItem.InspectTime).TotalHours : 0;

            return result;
        }


        public async Task<List<InspectItemResultStatisticDto>> GetInspectItemResultStatisticAsync(InspectItemResultStatisticRequestDto input)
        {
            var resultList = new List<InspectItemResultStatisticDto>();
            // Passes 0 and 10 instead of the full range used above, so at most this small window
            // of the device's results is reported.
            var inspectItemResults = await _inspectItemResultReadOnlyRepository.GetListAsync(input.DeviceId, 0, 10);
            // Several items can share a work result, so the ids are made distinct and each work
            // result is fetched only once.
            var workResultIds = inspectItemResults.Select(x => x.WorkResultIdentity).Distinct().ToList();
            var workResults = new List<WorkResult>();
            foreach (var workResultId in workResultIds)
            {
                var work = await _workResultReadOnlyRepository.GetWorkResultDetailsAsync(workResultId);
                workResults.Add(work.Result);
            }

            foreach (var item in inspectItemResults)
            {
                var workResult = workResults.FirstOrDefault(x => x.WorkResultIdentity == item.WorkResultIdentity);
                // Loads ExecUsers before it is read on the next line.
                await _workResultRepository.EnsureCollectionLoadedAsync(workResult, x => x.ExecUsers);
                var users = await UserMapper.MapByIdsAsync(workResult.ExecUsers.Select(x => x.UserId).ToArray());
                var model = new InspectItemResultStatisticDto()
                {
                    Result = item.Result,
                    Status = item.Status,
                    InspectItemName = item.InspectItemName,
                    InspectTime = item.InspectTime,
                    ExecUsers = users.Select(x => x.GetUserDisplay()).ToList().JoinAsString(","),
                    IsAbnormal = item.IsAbnormal(),
                    ImportanceLevel = Enum.GetName(typeof(ImportanceLevel), item.ImportanceLevel.ParseImportanceLevel())



                };


                resultList.Add(model);
            }



            return resultList;
        }

        public async Task<WorkResultStatisticsDistoryDto> GetWorkResultStatisticsAsync(GetWorkResultStatisticsRequestDto input)
        {

            // The default range is today, from midnight up to the next midnight. It is kept when
            // StatisticType is not 1, 2 or 3.
            var todayStart = Clock.Now.Date;
            var todayEnd = todayStart.AddDays(1);
            var time = new DateTime[2] { todayStart, todayEnd };
            switch (input.StatisticType)
            {
                case 1: //周
                    time = GetDateHelper.GetCurrentWeeks(Clock);
                    break;
                case 2: //月
                    time = GetDateHelper.GetCurrentMonth(Clock);
                    break;
                case 3: //年
                    time = GetDateHelper.GetCurrentYear(Clock);
                    break;
            }
            // Matching positions with the search call below, the start is the minimum complete
            // time and the end is the maximum inspect time. Both complete-time-max and
            // inspect-time-min are null, and the empty filter string is passed as the first
            // argument.
            var finalData = await _workResultReadOnlyRepository.GetResultsAsync("",time[0],null,null,time[1]);

            // The per-row statistics are summed over every returned work result into a single
            // total.
            return new WorkResultStatisticsDistoryDto
            {
                DeviceCount = finalData.Sum(x => x.Statistics.DeviceCount),
                ExceptionalDeviceCount = finalData.Sum(x => x.Statistics.ExceptionalDeviceCount),
                InspectItemCount = finalData.Sum(x => x.Statistics.InspectItemCount),
                ExceptionalInspectItemCount = finalData.Sum(x => x.Statistics.ExceptionalInspectItemCount),
                Duration = finalData.Sum(x => x.Statistics.Duration)
            };
        }

        [Authorize]
        public async Task<PagedResultDto<WorkResultWithStatisticDto>> SeachWorkResultListAsync(GetWorkResultsInput input)
        {
            var result = new List<WorkResultWithStatisticDto>();
            // Passes MaxResultCount and SkipCount, so only one page of rows is fetched.
            var finalData = await _workResultReadOnlyRepository.GetResultsAsync(input.Filter, input.MinCompleteTime, input.MaxCompleteTime, input.MinInspectTime, input.MaxInspectTime, input.WorkId, input.UserId,
                input.DeviceIds, input.IsAbnormal, input.ImportanceLevel, input.WorkflowStatus, input.InspectItemId, input.Exception, input.OriganizationUnitId, input.OrganizationName, input.MaxResultCount, input.SkipCount);

            // Uses the same filters without paging, so the total covers every match rather than
            // only this page.
            var totalCount = await _workResultReadOnlyRepository.GetResultsCountAsync(input.Filter, input.MinCompleteTime, input.MaxCompleteTime, input.MinInspectTime, input.MaxInspectTime, input.WorkId, input.UserId,
                input.DeviceIds, input.IsAbnormal, input.ImportanceLevel, input.WorkflowStatus, input.InspectItemId, input.Exception, input.OriganizationUnitId, input.OrganizationName);

            foreach (var item in finalData)
            {
                // Several rows can carry the same Result.Id. This linear lookup merges them into
                // one DTO, so the page can hold fewer entries than rows were returned.
                var workResultDto = result.FirstOrDefault(x => x.Result.Id == item.Result.Id);

                if (workResultDto == null)
                {
                    workResultDto =  ObjectMapper.Map<WorkResultWithStatistic, WorkResultWithStatisticDto>(item);
                    result.Add(workResultDto);
                    // Executors are loaded and mapped only for the first row of each work result,
                    // and the later rows reuse them.
                    await _workResultRepository.EnsureCollectionLoadedAsync(item.Result, x => x.ExecUsers);
                    var users = await UserMapper.MapByIdsAsync(item.Result.ExecUsers.Select(x => x.UserId).ToArray());
                    workResultDto.ExecUsers = users;

                    continue;
                }
                // For each later row of an already seen work result, Statistics is overwritten, so
                // the last such row's statistics are the ones returned.
                workResultDto.Statistics =
                    ObjectMapper.Map<WorkResultStatistics, WorkResultStatisticsDto>(item.Statistics);
            }

            return new PagedResultDto<WorkResultWithStatisticDto>(totalCount, result);


        }
    }
}
