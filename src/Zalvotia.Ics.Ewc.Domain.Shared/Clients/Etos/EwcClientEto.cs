/*
 * Event payload with a client's Id, DeviceNo, Name and AlertName.
 */
using System;

namespace Zalvotia.Ics.Ewc.Clients.Etos;

public class EwcClientEto
{
    public Guid Id { get; set; }
    public string DeviceNo { get; set; }
    public string Name { get; set; }
    public string AlertName { get; set; }
}
