/*
 * Remote contracts for clients and alert profiles. Both take get, paged list, create, update and
 * delete from ICrudAppService, using the combined DTO as both create and update input, and both
 * add an unpaged GetAllListAsync. The client contract also has a tenant-id overload of it and
 * PenWuSettingAsync, which takes a client id and a time.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Zalvotia.Ics.Ewc.Clients.Dtos;

namespace Zalvotia.Ics.Ewc.Clients;

public interface IEwcClientAppService : ICrudAppService<EwcClientDto, Guid, PagedAndSortedResultRequestDto, CreateUpdateEwcClientDto, CreateUpdateEwcClientDto>
{
    Task<List<EwcClientDto>> GetAllListAsync();
    Task<List<EwcClientDto>> GetAllListAsync(Guid? tenantId);
    Task PenWuSettingAsync(Guid id, int time);
}

public interface IEwcClientAlertAppService : ICrudAppService<EwcClientAlertDto, Guid, PagedAndSortedResultRequestDto, CreateUpdateEwcClientAlertDto, CreateUpdateEwcClientAlertDto>
{
    Task<List<EwcClientAlertDto>> GetAllListAsync();
}
