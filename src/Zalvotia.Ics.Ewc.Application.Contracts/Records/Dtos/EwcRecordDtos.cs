/*
 * Reading transfer objects, each built on the one before. EwcRecordReportDto holds the client time
 * and the measured values, and the create and update forms add the device number. The two output
 * forms add Id and ServerTime: the current-record one with IsAlert and AlertMessage, the history
 * one with AlertMessage and ClientName. GetTodayListAsync returns the bare report form, without a
 * device number.
 */
using System;

namespace Zalvotia.Ics.Ewc.Records.Dtos;

public class EwcRecordReportDto
{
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
}

public class CreateUpdateEwcCurrentRecordDto : EwcRecordReportDto
{
    public string DeviceNo { get; set; }
}

public class CreateUpdateEwcRecordDto : CreateUpdateEwcCurrentRecordDto
{
}

public class EwcCurrentRecordDto : CreateUpdateEwcCurrentRecordDto
{
    public Guid Id { get; set; }
    public DateTime ServerTime { get; set; }
    public bool IsAlert { get; set; }
    public string AlertMessage { get; set; }
}

public class EwcRecordDto : CreateUpdateEwcCurrentRecordDto
{
    public Guid Id { get; set; }
    public DateTime ServerTime { get; set; }
    public string AlertMessage { get; set; }
    public string ClientName { get; set; }
}
