/*
 * Alert-record transfer objects. The base class holds every writable field: client, profile,
 * device and measure, begin and end time, AlertSecond, the peak value and level, the end and
 * closed flags, the closing time, closer id and text, and the three level values. The create and
 * update classes add nothing, and the output form adds the Id and the client and closer names.
 */
using System;
using Zalvotia.Ics.Ewc.Enum;

namespace Zalvotia.Ics.Ewc.Records.Dtos;

public class CreateUpdateEwcRecordAlertDto
{
    public Guid ClientId { get; set; }
    public Guid AlertId { get; set; }
    public string DeviceNo { get; set; }
    public EwcNodeTypeEnum NodeType { get; set; }
    public DateTime BeginTime { get; set; }
    public DateTime EndTime { get; set; }
    public int AlertSecond { get; set; }
    public double MaxAlertValue { get; set; }
    public int MaxAlertLevel { get; set; }
    public bool IsEnd { get; set; }
    public bool IsClosed { get; set; }
    public DateTime CloseTime { get; set; }
    public Guid Closer { get; set; }
    public string ClosedContent { get; set; }
    public double AlertLevel1Value { get; set; }
    public double AlertLevel2Value { get; set; }
    public double AlertLevel3Value { get; set; }
}

public class CreateEwcRecordAlertDto : CreateUpdateEwcRecordAlertDto
{
}

public class UpdateEwcRecordAlertDto : CreateUpdateEwcRecordAlertDto
{
}

public class EwcRecordAlertDto : CreateUpdateEwcRecordAlertDto
{
    public Guid Id { get; set; }
    public string ClientName { get; set; }
    public string CloserName { get; set; }
}
