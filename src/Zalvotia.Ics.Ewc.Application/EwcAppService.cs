using Zalvotia.Ics.Ewc.Localization;
using Volo.Abp.Application.Services;

namespace Zalvotia.Ics.Ewc;

/* Inherit your application services from this class.
 */
public abstract class EwcAppService : ApplicationService
{
    /// <summary>
    /// Resolves localized strings from EwcResource and ObjectMapper maps from this module's
    /// profile.
    /// </summary>
    protected EwcAppService()
    {
        LocalizationResource = typeof(EwcResource);
        ObjectMapperContext = typeof(EwcApplicationModule);
    }
}
