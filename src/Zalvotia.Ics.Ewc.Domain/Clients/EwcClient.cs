/*
 * Multi-tenant aggregate for one client device: device number, Index, alert profile id, optional
 * weather area and message group ids, PenlinDeviceNo and PenlinTimePm10. Its TenantId setter is
 * protected, so only this class or a subclass assigns it.
 */
using System;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Zalvotia.Ics.Ewc.Clients;

public class EwcClient : AggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public string DeviceNo { get; set; }
    public string Name { get; set; }
    public int Index { get; set; }
    public Guid AlertId { get; set; }
    public Guid? WeatherAreaId { get; set; }
    public Guid? MessageCenterGroupId { get; set; }
    public string PenlinDeviceNo { get; set; }
    public int PenlinTimePm10 { get; set; }
}
