/*
 * Module with no configuration that only depends on EwcDomainSharedModule.
 */
using Volo.Abp.Modularity;

namespace Zalvotia.Ics.Ewc;

[DependsOn(typeof(EwcDomainSharedModule))]
public class EwcDomainModule : AbpModule
{
}
