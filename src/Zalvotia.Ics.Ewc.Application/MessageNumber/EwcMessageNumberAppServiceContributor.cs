/*
 * Supplies the Ewc entry for a message-number toolbar: a keyed, localized item whose count is the
 * number of record alerts that are not closed. Callers lacking Ewc.Default get null instead of an
 * item. The count is filled only for those also granted the view-alert permission. The contributor
 * is registered as transient, so each resolution creates a new instance.
 */
using Zalvotia.Ics.Ewc.Localization;
using Zalvotia.Ics.Ewc.Records;
using Zalvotia.Ics.MessageNumber.Toolbars;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Zalvotia.Ics.Ewc.MessageNumber
{
    public class EwcMessageNumberAppServiceContributor :
        IMessageNumberAppServiceContributor,
        ITransientDependency
    {
        private readonly IAuthorizationService AuthorizationService;
        private readonly IStringLocalizer<EwcResource> L;
        private readonly IEwcRecordAlertRepository _repository;

        public EwcMessageNumberAppServiceContributor(
            IAuthorizationService authorizationService,
            IStringLocalizer<EwcResource> localizer,
            IEwcRecordAlertRepository repository)
        {
            AuthorizationService = authorizationService;
            L = localizer;
            _repository = repository;
        }
        public virtual async Task<MessageNumberInfo> GetInfoAsync()
        {
            if (!await AuthorizationService.IsGrantedAsync("Ewc.Default"))
            {
                // Returns null rather than an empty item, so the consumer must handle a missing
                // entry.
                return null;
            }
            var dto = new MessageNumberInfo
            {
                Key = "Ewc",
                Name = L["Menu:Ewc"]
            };
            if (await AuthorizationService.IsGrantedAsync("Ewc.EwcRecordAlert.ViewAlert"))
            {
                // The filter is built on the queryable and counted through AsyncExecuter, so the
                // count runs as a query instead of loading alerts. Without the view permission,
                // Count is left unset.
                var list = (await _repository.GetQueryableAsync()).Where(x=>!x.IsClosed);
                dto.Count = await _repository.AsyncExecuter.CountAsync(list);
            }
            return dto;
        }
    }
}
