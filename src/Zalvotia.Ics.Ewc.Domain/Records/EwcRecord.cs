/*
 * Multi-tenant stored reading that adds a client id and an alert message; none of its three own
 * properties has a public setter.
 */
using System;
using Volo.Abp.MultiTenancy;
using Zalvotia.Ics.Ewc.Datas;

namespace Zalvotia.Ics.Ewc.Records;

public class EwcRecord : EwcData, IMultiTenant
{
    public Guid? TenantId { get; internal set; }
    public Guid ClientId { get; internal set; }
    public string AlertMessage { get; protected set; }
}
