/*
 * Client input and output. One class carries the writable fields for both create and update, with
 * WeatherAreaId and MessageCenterGroupId allowed to be null. The output form adds the Id and an
 * AlertName alongside AlertId.
 */
using System;

namespace Zalvotia.Ics.Ewc.Clients.Dtos;

public class CreateUpdateEwcClientDto
{
    public string DeviceNo { get; set; }
    public string Name { get; set; }
    public int Index { get; set; }
    public Guid AlertId { get; set; }
    public Guid? WeatherAreaId { get; set; }
    public Guid? MessageCenterGroupId { get; set; }
    public string PenlinDeviceNo { get; set; }
    public int PenlinTimePm10 { get; set; }
}

public class EwcClientDto : CreateUpdateEwcClientDto
{
    public Guid Id { get; set; }
    public string AlertName { get; set; }
}
