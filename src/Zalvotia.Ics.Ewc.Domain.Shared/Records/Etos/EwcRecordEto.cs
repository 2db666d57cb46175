/*
 * Event payload with a record's Id, device number and client name.
 */
using System;

namespace Zalvotia.Ics.Ewc.Records.Etos;

public class EwcRecordEto
{
    public Guid Id { get; set; }
    public string DeviceNo { get; set; }
    public string ClientName { get; set; }
}
