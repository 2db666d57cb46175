/*
 * Registers the context on SQLite using the Default connection string and, at startup, creates the
 * database if it does not exist.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Modularity;

namespace Zalvotia.Ics.Ewc.EntityFrameworkCore;

[DependsOn(typeof(EwcDomainModule))]
public class EwcEntityFrameworkCoreModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var connectionString = context.Services.GetConfiguration().GetConnectionString("Default");
        context.Services.AddDbContext<EwcDbContext>(options => options.UseSqlite(connectionString));
    }

    public override void OnApplicationInitialization(ApplicationInitializationContext context)
    {
        // The context is registered scoped, so startup needs its own scope to resolve one.
        using var scope = context.ServiceProvider.CreateScope();
        // EnsureCreated leaves a database that already has tables as it is, so later model changes
        // are not applied by this call.
        scope.ServiceProvider.GetRequiredService<EwcDbContext>().Database.EnsureCreated();
    }
}
