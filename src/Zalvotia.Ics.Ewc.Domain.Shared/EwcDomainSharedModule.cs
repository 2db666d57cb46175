/*
 * Module with no dependencies or configuration; the domain and contracts modules depend on it.
 */
using Volo.Abp.Modularity;

namespace Zalvotia.Ics.Ewc;

public class EwcDomainSharedModule : AbpModule
{
}
