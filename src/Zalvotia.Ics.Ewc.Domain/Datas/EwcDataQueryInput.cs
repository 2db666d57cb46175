/*
 * Client-time bounds for reading queries; EwcDataRepository skips a bound left at
 * DateTime.MinValue.
 */
using System;

namespace Zalvotia.Ics.Ewc.Datas;

public class EwcDataQueryInput
{
    public DateTime StartClientTime { get; set; }
    public DateTime EndClientTime { get; set; }
}
