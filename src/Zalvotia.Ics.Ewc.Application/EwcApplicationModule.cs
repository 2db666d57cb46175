/*
 * Sets up the Ewc application layer in ABP: an AutoMapper object mapper with validated profiles,
 * and distributed entity events for clients, records and record alerts, each sent as its Eto.
 */
using Zalvotia.Ics.Ewc.Clients;
using Zalvotia.Ics.Ewc.Clients.Etos;
using Zalvotia.Ics.Ewc.Records;
using Zalvotia.Ics.Ewc.Records.Etos;
using Zalvotia.Ics.MessageNumber;
using Volo.Abp.AutoMapper;
using Volo.Abp.Application;
using Volo.Abp.Modularity;
using Zalvotia.Ics.DeviceHealth;

namespace Zalvotia.Ics.Ewc;

[DependsOn(
    typeof(EwcDomainModule),
    typeof(EwcApplicationContractsModule),
    typeof(AbpDddApplicationModule),
    typeof(AbpAutoMapperModule),
    typeof(MessageNumberDomainSharedModule),
    typeof(DeviceHealthCheckerModule)
    )]
public class EwcApplicationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        // Registers the mapper under this module's type, which is the context EwcAppService
        // selects through ObjectMapperContext.
        context.Services.AddAutoMapperObjectMapper<EwcApplicationModule>();
        Configure<AbpAutoMapperOptions>(options =>
        {
            // validate: true makes an unmapped destination member fail at startup instead of at
            // the first mapping call.
            options.AddMaps<EwcApplicationModule>(validate: true);
        });

        Configure<Volo.Abp.Domain.Entities.Events.Distributed.AbpDistributedEntityEventOptions>(options =>
        {
            // Changes to EwcClient are published as distributed events, which relies on the
            // profile's EwcClient to EwcClientEto map.
            options.AutoEventSelectors.Add<EwcClient>();
            options.EtoMappings.Add<EwcClient, EwcClientEto>();

            options.AutoEventSelectors.Add<EwcRecord>();
            options.EtoMappings.Add<EwcRecord, EwcRecordEto>();

            options.AutoEventSelectors.Add<EwcRecordAlert>();
            options.EtoMappings.Add<EwcRecordAlert, EwcRecordAlertEto>();
        });
    }
}
