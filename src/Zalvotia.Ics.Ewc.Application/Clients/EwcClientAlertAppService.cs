/*
 * Exposes create, read, update, delete and paged list operations for client alerts through ABP's
 * CrudAppService, mapping entities to EwcClientAlertDto and guarding each operation with a named
 * permission policy. It also adds an unpaged list call that reuses the base class's list
 * permission check and DTO mapping.
 */
using Zalvotia.Ics.Ewc.Clients.Dtos;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Zalvotia.Ics.Ewc.Clients
{
    public class EwcClientAlertAppService : CrudAppService<EwcClientAlert,EwcClientAlertDto,
        Guid,PagedAndSortedResultRequestDto,
        CreateUpdateEwcClientAlertDto,CreateUpdateEwcClientAlertDto>,
     IEwcClientAlertAppService
    {
        /// <summary>
        /// Reading one alert and listing share the general Ewc.Default permission, while create,
        /// update and delete each need their own alert-specific permission.
        /// </summary>
        protected override string GetPolicyName { get; set; }= "Ewc.Default";
        protected override string GetListPolicyName { get; set; } = "Ewc.Default";
        protected override string CreatePolicyName { get; set; } = "Ewc.EwcClientAlert.Create";
        protected override string UpdatePolicyName { get; set; } = "Ewc.EwcClientAlert.Update";
        protected override string DeletePolicyName { get; set; } = "Ewc.EwcClientAlert.Delete";

        private readonly IEwcClientAlertRepository _repository;
        private readonly ILogger<EwcClientAlertAppService> _logger;

        public EwcClientAlertAppService(
            IEwcClientAlertRepository repository,
            ILogger<EwcClientAlertAppService> logger)
        : base(repository)
        {
            _repository = repository;
            _logger = logger;
        }
        public virtual async Task<List<EwcClientAlertDto>> GetAllListAsync()
        {
            // The permission check runs before the query, so callers without list rights never
            // reach the repository. No paging or sorting is applied, so the whole list the
            // repository yields is mapped and returned.
            await CheckGetListPolicyAsync();
            var list = await _repository.GetListAsync();
            return await MapToGetListOutputDtosAsync(list);
        }
    }
}
