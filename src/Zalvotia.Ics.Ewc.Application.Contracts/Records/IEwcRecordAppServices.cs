/*
 * Read-only remote contracts for history readings, alert records and current readings, each taking
 * get-by-id and a paged list from IReadOnlyAppService. The history and alert contracts add an
 * unpaged report list driven by their request DTO. The alert contract also sets a record's closed
 * state together with closer, time and text, and returns an alert count as an int. The
 * current-reading contract adds an unpaged list, lookups by device number with or without a tenant
 * id, and CreateUpdateAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Zalvotia.Ics.Ewc.Records.Dtos;

namespace Zalvotia.Ics.Ewc.Records;

public interface IEwcRecordAppService : IReadOnlyAppService<EwcRecordDto, Guid, EwcRecordPagedAndSortedResultRequestDto>
{
    Task<List<EwcRecordDto>> GetReportListAsync(EwcRecordReportRequestDto input);
    Task<List<EwcRecordReportDto>> GetTodayListAsync(string deviceNo);
}

public interface IEwcRecordAlertAppService : IReadOnlyAppService<EwcRecordAlertDto, Guid, EwcRecordAlertPagedAndSortedResultRequestDto>
{
    Task SetClose(Guid id, bool IsClosed, Guid closer, DateTime closeTime, string closeContent);
    Task<List<EwcRecordAlertDto>> GetReportListAsync(EwcRecordAlertRequestDto input);
    Task<int> GetAlertCountAsync();
}

public interface IEwcCurrentRecordAppService : IReadOnlyAppService<EwcCurrentRecordDto, Guid, PagedAndSortedResultRequestDto>
{
    Task<List<EwcCurrentRecordDto>> GetAllListAsync();
    Task<EwcCurrentRecordDto> GetByDeviceNoAsync(string deviceNo);
    Task<EwcCurrentRecordDto> CreateUpdateAsync(CreateUpdateEwcCurrentRecordDto input);
    Task<EwcCurrentRecordDto> GetByTenantIdAsync(string deviceNo, Guid? tenantId);
}
