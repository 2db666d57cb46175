/*
 * Event payload with a client id, its PenlinDeviceNo, a Time value and a ServerTime.
 */
using System;

namespace Zalvotia.Ics.Ewc.PenWu.Etos;

public class PenWuSettingEto
{
    public Guid ClientId { get; set; }
    public string PenlinDeviceNo { get; set; }
    public int Time { get; set; }
    public DateTime ServerTime { get; set; }
}
