/*
 * Serves read-only queries over EWC environmental records, with both the single-item and list
 * endpoints guarded by the "Ewc.Default" policy. The paged record query and the report list share
 * one filter, and their results get a ClientName looked up by DeviceNo among all clients. The
 * today list groups one device's readings from midnight into ten-minute slots. The public paged
 * list is served from the data repository by ClientId rather than from the record repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zalvotia.Ics.Ewc.Clients;
using Zalvotia.Ics.Ewc.Datas;
using Zalvotia.Ics.Ewc.Records.Dtos;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Zalvotia.Ics.Ewc.Records;

public class
    EwcRecordAppService : ReadOnlyAppService<EwcRecord, EwcRecordDto, Guid, EwcRecordPagedAndSortedResultRequestDto>,
        IEwcRecordAppService
{
    /// <summary>
    /// Resolved from the lazy provider on every access, so each use asks the container again.
    /// </summary>
    private IEwcClientRepository ClientRepository => LazyServiceProvider.GetRequiredService<IEwcClientRepository>();
    private IEwcDataRepository DataRepository => LazyServiceProvider.GetRequiredService<IEwcDataRepository>();

    protected override string GetPolicyName { get; set; } = "Ewc.Default";
    protected override string GetListPolicyName { get; set; } = "Ewc.Default";

    public EwcRecordAppService(IEwcRecordRepository repository) : base(repository)
    {
    }


    protected override IQueryable<EwcRecord> ApplyDefaultSorting(IQueryable<EwcRecord> query)
    {
        // OrderByDescending replaces any earlier ordering as the primary key, so rows come newest
        // ClientTime first.
        return base.ApplyDefaultSorting(query).OrderByDescending(x => x.ClientTime);
    }

    protected override async Task<List<EwcRecordDto>> MapToGetListOutputDtosAsync(List<EwcRecord> entities)
    {
        // Loads every client once per call and matches in memory. A DTO whose DeviceNo has no
        // client keeps whatever ClientName the mapper set.
        var clients = await ClientRepository.GetListAsync();
        var dtos = await base.MapToGetListOutputDtosAsync(entities);
        foreach (var dto in dtos)
        {
            var device = clients.FirstOrDefault(x => x.DeviceNo == dto.DeviceNo);
            if (device != null)
            {
                dto.ClientName = device.Name;
            }
        }

        return dtos;
    }

    protected override async Task<IQueryable<EwcRecord>> CreateFilteredQueryAsync(
        EwcRecordPagedAndSortedResultRequestDto input)
    {
        var query = await base.CreateFilteredQueryAsync(input);
        query = GetBaseFilteredQuery(query, input);
        return query;
    }

    protected virtual IQueryable<EwcRecord> GetBaseFilteredQuery(IQueryable<EwcRecord> query,
        IEwcRecordRequestDto input)
    {
        // DateTime.MinValue means the bound is unset. EndDate covers its whole day: an EndDate at
        // midnight admits times before the next midnight. StartTime and EndTime are exact and
        // inclusive, and all set bounds combine.
        query = query
            .WhereIf(!input.DeviceNo.IsNullOrWhiteSpace(), x => x.DeviceNo == input.DeviceNo)
            .WhereIf(input.BeginDate > DateTime.MinValue, x => x.ClientTime >= input.BeginDate)
            .WhereIf(input.EndDate > DateTime.MinValue, x => x.ClientTime < input.EndDate.AddDays(1))
            .WhereIf(input.StartTime > DateTime.MinValue, x => x.ClientTime >= input.StartTime)
            .WhereIf(input.EndTime > DateTime.MinValue, x => x.ClientTime <= input.EndTime);
        return query;
    }

    public async Task<List<EwcRecordDto>> GetReportListAsync(EwcRecordReportRequestDto input)
    {
        await CheckGetListPolicyAsync();
        var query = await Repository.GetQueryableAsync();
        query = GetBaseFilteredQuery(query, input);
        // Runs the query synchronously, with no paging, so every matching record is loaded.
        var entities = query.ToList();
        return await MapToGetListOutputDtosAsync(entities);
    }

    public async Task<List<EwcRecordReportDto>> GetTodayListAsync(string deviceNo)
    {
        await CheckGetListPolicyAsync();
        var beginTime = DateTime.Today;
        var query = await Repository.GetQueryableAsync();
        var entities = await Repository.AsyncExecuter.ToListAsync(query
            .Where(x => x.DeviceNo == deviceNo && x.ClientTime >= beginTime).OrderBy(x => x.ClientTime));
        var result = new List<EwcRecordReportDto>();
        var tempTime = beginTime;
        // Runs from today's midnight to the next midnight inclusive in ten-minute steps, which
        // gives 145 slots. The last slot starts at the next midnight.
        while (tempTime <= beginTime.AddDays(1))
        {
            var endTime = tempTime.AddMinutes(10);
            var items = entities.Where(x => x.ClientTime >= tempTime && x.ClientTime < endTime);
            var dto = new EwcRecordReportDto()
            {
                ClientTime = tempTime,
            };
            // A slot with no readings is still added, carrying only its start time.
            if (items != null && items.Count() > 0)
            {
                // The entities are sorted ascending, so Last is the latest reading in the slot.
                // Wind direction takes that value, while the other fields take the slot maximum.
                var last = items.Last();
                dto.Pm25 = items.Max(x => x.Pm25);
                dto.Pm10 = items.Max(x => x.Pm10);
                dto.Noise = items.Max(x => x.Noise);
                dto.Temperature = items.Max(x => x.Temperature);
                dto.Humidity = items.Max(x => x.Humidity);
                dto.WindLevel = items.Max(x => x.WindLevel);
                dto.WindSpeed = items.Max(x => x.WindSpeed);
                dto.WindDirection = last.WindDirection;
                dto.Tsp = items.Max(x => x.Tsp);
            }

            result.Add(dto);
            tempTime = endTime;
        }

        return result;
    }

    public override async Task<PagedResultDto<EwcRecordDto>> GetListAsync(
        EwcRecordPagedAndSortedResultRequestDto input)
    {
        await CheckGetListPolicyAsync();
        // Only StartTime and EndTime pass through. DeviceNo, BeginDate and EndDate are not applied
        // here.
        var queryInput = new EwcDataQueryInput()
        {
            StartClientTime = input.StartTime,
            EndClientTime = input.EndTime
        };
        var totalCount = await DataRepository.CountAsync(input.ClientId, queryInput);
        var items = new List<EwcRecordDto>();
        // The count runs first, and the page is fetched only when there are matches. An empty
        // result skips the second query.
        if (totalCount > 0)
        {
            var temps = await DataRepository.GetPagedListAsync(input.ClientId, queryInput, input.SkipCount,
                input.MaxResultCount,
                input.Sorting);
            items = ObjectMapper.Map<List<EwcData>, List<EwcRecordDto>>(temps);
        }

        return new PagedResultDto<EwcRecordDto>(totalCount, items);
    }
}
