/*
 * Manages EwcClient records through the standard create, read, update and delete service, with a
 * permission policy guarding each operation. Create and update first check that the device number
 * is not already taken. Lists are ordered by Index and have alert names filled in. A separate
 * action publishes a distributed event carrying a timing value for a client's Penlin device.
 */
using AutoMapper;
using Zalvotia.Ics.Ewc.Clients.Dtos;
using Zalvotia.Ics.Ewc.Localization;
using Zalvotia.Ics.Ewc.PenWu.Etos;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.ObjectMapping;

namespace Zalvotia.Ics.Ewc.Clients;

public class EwcClientAppService : CrudAppService<
    EwcClient,
    EwcClientDto,
    Guid,
    PagedAndSortedResultRequestDto,
    CreateUpdateEwcClientDto,
    CreateUpdateEwcClientDto>, IEwcClientAppService
{
    /// <summary>
    /// Reads share the Ewc.Default policy, while create, update and delete each need their own
    /// EwcClient policy.
    /// </summary>
    protected override string GetPolicyName { get; set; } = "Ewc.Default";
    protected override string GetListPolicyName { get; set; } = "Ewc.Default";
    protected override string CreatePolicyName { get; set; } = "Ewc.EwcClient.Create";
    protected override string UpdatePolicyName { get; set; } = "Ewc.EwcClient.Update";
    protected override string DeletePolicyName { get; set; } = "Ewc.EwcClient.Delete";
    private readonly IEwcClientRepository _repository;
    private readonly IEwcClientAlertAppService _clientAlertAppService;
    private readonly IDistributedEventBus _distributedEventBus;
    public EwcClientAppService(
        IEwcClientRepository repository,
        IEwcClientAlertAppService clientAlertAppService,
        IDistributedEventBus distributedEventBus)
        : base(repository)
    {
        LocalizationResource = typeof(EwcResource);
        _repository = repository;
        _clientAlertAppService = clientAlertAppService;
        _distributedEventBus = distributedEventBus;
    }

    public override async Task<EwcClientDto> CreateAsync(CreateUpdateEwcClientDto input)
    {
        // Create passes Guid.Empty as the id, while update passes the client's own id to the same
        // repository check.
        await CheckDeviceNoAsync(Guid.Empty, input.DeviceNo);
        return await base.CreateAsync(input);
    }

    public override async Task<EwcClientDto> UpdateAsync(Guid id, CreateUpdateEwcClientDto input)
    {
        await CheckDeviceNoAsync(id, input.DeviceNo);
        return await base.UpdateAsync(id, input);
    }

    private async Task CheckDeviceNoAsync(Guid id, string deviceNo)
    {
        // The repository returns true when the number is free. On false the exception is thrown
        // before the base create or update runs, so nothing is written.
        bool unused = await _repository.CheckDeviceNoAsync(id, deviceNo);
        if (!unused)
        {
            throw new UserFriendlyException($"设备号【{deviceNo}】已被使用，无法添加！");
        }
    }

    protected override async Task<List<EwcClientDto>> MapToGetListOutputDtosAsync(List<EwcClient> entities)
    {
        // All alerts are loaded once per call and matched in memory by AlertId. A DTO whose
        // AlertId matches no alert keeps the AlertName it got from mapping.
        var alertList = await _clientAlertAppService.GetAllListAsync();
        var dtos = await base.MapToGetListOutputDtosAsync(entities);
        dtos.ForEach(dto =>
        {
            var alert = alertList.FirstOrDefault(x => x.Id == dto.AlertId);
            if (alert != null)
            {
                dto.AlertName = alert.Name;
            }
        });

        return dtos;
    }

    protected override IQueryable<EwcClient> ApplyDefaultSorting(IQueryable<EwcClient> query)
    {
        // OrderBy is applied last, so Index becomes the primary sort key over whatever the base
        // sorting set.
        return base.ApplyDefaultSorting(query).OrderBy(x => x.Index);
    }

    public virtual async Task<List<EwcClientDto>> GetAllListAsync()
    {
        // The policy is checked by hand because this method is not one of the base CRUD
        // operations. The list is then read unpaged and sorted by Index in memory.
        await CheckGetListPolicyAsync();
        var list = await _repository.GetListAsync();
        list = list.OrderBy(x => x.Index).ToList();
        return await MapToGetListOutputDtosAsync(list);
    }

    /// <summary>
    /// Kept off the remote API. It runs the same listing inside another tenant's scope, and the
    /// using block restores the previous tenant when it ends.
    /// </summary>
    [RemoteService(false)]
    public virtual async Task<List<EwcClientDto>> GetAllListAsync(Guid? tenantId)
    {
        using (CurrentTenant.Change(tenantId))
        {
            return await GetAllListAsync();
        }
    }

    public virtual async Task PenWuSettingAsync(Guid id, int time)
    {
        await CheckPolicyAsync("Ewc.PenWuSetting");
        var entity = await _repository.GetAsync(id);
        // The event is only published when the client has a Penlin device number and a nonzero
        // PenlinTimePm10.
        if (string.IsNullOrEmpty(entity.PenlinDeviceNo))
        {
            throw new UserFriendlyException(L["PenlinDeviceNoDoesNotExist"]);
        }
        if (entity.PenlinTimePm10 == 0)
        {
            throw new UserFriendlyException(L["PenlinTimePm10Zero"]);
        }
        // Nothing on the entity is changed or saved. The event carries the client id, device
        // number, requested time and the server's local time.
        await _distributedEventBus.PublishAsync(new PenWuSettingEto()
        {
            ClientId = entity.Id,
            PenlinDeviceNo = entity.PenlinDeviceNo,
            Time = time,
            ServerTime = DateTime.Now
        });
    }
}
