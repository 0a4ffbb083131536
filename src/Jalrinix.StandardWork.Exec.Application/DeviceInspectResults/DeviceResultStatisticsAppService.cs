/*
 * Serves device inspection statistics in two steps: it picks DeviceInspectResult rows from one
 * repository, then loads the DeviceResultStatistics rows whose DeviceResultId matches those
 * results' Ids from a second repository. Each statistic gets its matching result attached through
 * its Result property, and the list is then mapped to DeviceResultStatisticsDto. The three public
 * queries differ only in how results are chosen: the latest results before a time for a set of
 * devices, all results within a completed-time window, or all results sharing one work result
 * identity.
 */
using System;
using System.Collections.Generic;
using System.Linq.Dynamic.Core;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.AbpExtensions;
using Jalrinix.StandardWork.Exec.Device;
using Jalrinix.StandardWork.Exec.DeviceInspectResults.Dto;
using Jalrinix.StandardWork.Exec.Result;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.StandardWork.Exec.DeviceInspectResults;

/// <summary>
/// Every method requires an authenticated caller.
/// </summary>
[Authorize]
public class DeviceResultStatisticsAppService : ExecAppService, IDeviceResultStatisticsAppService
{
    readonly IDeviceResultStatisticsRepository _deviceResultStatisticsRepository;
    readonly IDeviceInspectResultRepository _deviceInspectResultRepository;

    public DeviceResultStatisticsAppService(
        IDeviceResultStatisticsRepository deviceResultStatisticsRepository,
        IDeviceInspectResultRepository deviceInspectResults)
    {
        _deviceResultStatisticsRepository = deviceResultStatisticsRepository;
        _deviceInspectResultRepository = deviceInspectResults;
    }

    public async Task<ListResultDto<DeviceResultStatisticsDto>> GetLastestAsync(GetLastestInput input)
    {
        // At least one of WorkResultIdentity or DeviceIds must be supplied, and the error message
        // names both parameters.
        if (!input.WorkResultIdentity.HasValue && input.DeviceIds.IsNullOrEmpty())
        {
            throw new UserFriendlyException("参数WorkResultIdentity和DeviceIds至少有一个");
        }

        if (input.WorkResultIdentity.HasValue)
        {
            // A work result identity replaces any DeviceIds the caller sent with the devices that
            // have results under that identity. Duplicates are kept, which the later Contains
            // filter tolerates.
            input.DeviceIds = await (await _deviceInspectResultRepository.GetQueryableAsync())
                .Where(x => x.WorkResultIdentity == input.WorkResultIdentity)
                .Select(x => x.DeviceId).ToDynamicArrayAsync<Guid>();
        }

        // The same identity is passed as excludeResultIdentity, so that work result's own rows are
        // dropped and the caller gets earlier results for those devices.
        return new ListResultDto<DeviceResultStatisticsDto>(await GetLastestStatisticsListAsync(
            input.DeviceIds.ToList(), input.Begin, input.ResultCount, input.WorkResultIdentity));
    }

    async Task<List<DeviceResultStatisticsDto>> GetLastestStatisticsListAsync(
        List<Guid> deviceIds, DateTime? beginTime = null,
        int maxCount = 30, Guid? excludeResultIdentity = null)
    {
        // Keeps results completed at or before beginTime, which defaults to Clock.Now, newest
        // first. The maxCount cap applies across all devices together, not per device: with three
        // devices and maxCount 30, at most 30 results come back in total.
        IQueryable<DeviceInspectResult> resultQuery =
            (await _deviceInspectResultRepository.GetQueryableAsync())
            .WhereIf(excludeResultIdentity.HasValue, x => x.WorkResultIdentity != excludeResultIdentity)
            .Where(x => deviceIds.Contains(x.DeviceId))
            .Where(x => x.CompletedTime <= (beginTime ?? Clock.Now))
            .OrderByDescending(x => x.CompletedTime)
            .Take(maxCount);
        // The query is run here so its Ids can feed the statistics filter and the in-memory lookup
        // below.
        List<DeviceInspectResult>? resultList = await AsyncExecuter.ToListAsync(resultQuery);
        IQueryable<DeviceResultStatistics> query =
            (await _deviceResultStatisticsRepository.GetQueryableAsync())
            .Where(x => resultList.Select(r => r.Id).Contains(x.DeviceResultId));
        List<DeviceResultStatistics> list = await query.ToDynamicListAsync<DeviceResultStatistics>();
        foreach (DeviceResultStatistics item in list)
        {
            // Links each statistic to its result. A match exists for every statistic because the
            // statistics were filtered by these same Ids.
            item.Result = resultList.FirstOrDefault(x => x.Id == item.DeviceResultId);
        }

        return ObjectMapper.Map<List<DeviceResultStatistics>, List<DeviceResultStatisticsDto>>(list);
    }

    public async Task<ListResultDto<DeviceResultStatisticsDto>> GetListAsync(GetDeviceResultStatisticsInput input)
    {
        var results =
            await (await _deviceInspectResultRepository.GetQueryableAsync())
                .Where(x => x.CompletedTime >= input.Begin
                            && x.CompletedTime <= input.End)
                .WhereIf(input.DeviceId.HasValue, x => x.DeviceId == input.DeviceId)
                .ToDynamicListAsync<DeviceInspectResult>();
        var list = await (await _deviceResultStatisticsRepository.GetQueryableAsync())
            .Where(x => results.Select(r => r.Id).Contains(x.DeviceResultId))
            .ToDynamicListAsync<DeviceResultStatistics>();
        foreach (DeviceResultStatistics item in list)
        {
            item.Result = results.FirstOrDefault(x => x.Id == item.DeviceResultId);
        }

        return new ListResultDto<DeviceResultStatisticsDto>(ObjectMapper
            .Map<List<DeviceResultStatistics>, List<DeviceResultStatisticsDto>>(list));
    }

    public async Task<ListResultDto<DeviceResultStatisticsDto>?> GetAsync(Guid workResultIdentity)
    {
        // Loads all results of the given work result, with no device or time filter.
        var result = await AsyncExecuter.ToListAsync(
            (await _deviceInspectResultRepository.GetQueryableAsync())
            .Where(x => x.WorkResultIdentity == workResultIdentity));
        if (result == null)
        {
            return null;
        }

        var list = await (await _deviceResultStatisticsRepository.GetQueryableAsync())
            .Where(x => result.Select(r => r.Id).Contains(x.DeviceResultId))
            .ToDynamicListAsync<DeviceResultStatistics>();
        foreach (DeviceResultStatistics item in list)
        {
            item.Result = result.FirstOrDefault(x => x.Id == item.DeviceResultId);
        }

        return new ListResultDto<DeviceResultStatisticsDto>(ObjectMapper
            .Map<List<DeviceResultStatistics>, List<DeviceResultStatisticsDto>>(list));
    }
}
