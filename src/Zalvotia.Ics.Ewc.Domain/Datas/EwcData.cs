/*
 * One reading: device number, client time, eight measured values, an integer wind direction and
 * ServerTime, whose setter is internal. It is stored as its own set and is also the base class of
 * the current and history records, which the context maps as separate entity types.
 */
using System;
using Volo.Abp.Domain.Entities;

namespace Zalvotia.Ics.Ewc.Datas;

public class EwcData : AggregateRoot<Guid>
{
    public string DeviceNo { get; set; }
    public DateTime ClientTime { get; set; }
    public double Pm25 { get; set; }
    public double Pm10 { get; set; }
    public double Tsp { get; set; }
    public double Noise { get; set; }
    public double Temperature { get; set; }
    public double Humidity { get; set; }
    public double WindLevel { get; set; }
    public double WindSpeed { get; set; }
    public int WindDirection { get; set; }
    public DateTime ServerTime { get; internal set; }
}
