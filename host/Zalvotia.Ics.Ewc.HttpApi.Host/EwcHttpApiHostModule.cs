/*
 * Host module. Its dependencies bring in the application and EF Core modules. ConfigureServices
 * then lists two assemblies whose application services are served as conventional HTTP API
 * controllers: this module's application layer and the one holding MessageNumberAppService.
 */
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.Modularity;
using Zalvotia.Ics.Ewc.EntityFrameworkCore;
using Zalvotia.Ics.MessageNumber.Toolbars;

namespace Zalvotia.Ics.Ewc;

[DependsOn(typeof(EwcApplicationModule), typeof(EwcEntityFrameworkCoreModule))]
public class EwcHttpApiHostModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<AbpAspNetCoreMvcOptions>(options =>
        {
            options.ConventionalControllers.Create(typeof(EwcApplicationModule).Assembly);
            options.ConventionalControllers.Create(typeof(MessageNumberAppService).Assembly);
        });
    }
}
