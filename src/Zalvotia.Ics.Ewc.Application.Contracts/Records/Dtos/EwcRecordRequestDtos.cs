/*
 * Query inputs for readings and alert records. Each has an interface of read-only properties and a
 * class that implements it on top of PagedAndSortedResultRequestDto, so paging and sorting come
 * along. The reading filter's dates are plain DateTime, so an omitted one arrives as
 * DateTime.MinValue. The alert filter's dates and IsClosed are nullable and may be left null, and
 * the paged reading input adds a ClientId.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Zalvotia.Ics.Ewc.Records.Dtos;

public interface IEwcRecordRequestDto
{
    string DeviceNo { get; }
    DateTime BeginDate { get; }
    DateTime EndDate { get; }
    DateTime StartTime { get; }
    DateTime EndTime { get; }
}

public class EwcRecordReportRequestDto : PagedAndSortedResultRequestDto, IEwcRecordRequestDto
{
    public string DeviceNo { get; set; }
    public DateTime BeginDate { get; set; }
    public DateTime EndDate { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
}

public class EwcRecordPagedAndSortedResultRequestDto : EwcRecordReportRequestDto
{
    public Guid ClientId { get; set; }
}

public interface IEwcRecordAlertRequestDto
{
    string DeviceNo { get; }
    DateTime? BeginDate { get; }
    DateTime? EndDate { get; }
    DateTime? StartTime { get; }
    DateTime? EndTime { get; }
    bool? IsClosed { get; }
}

public class EwcRecordAlertRequestDto : PagedAndSortedResultRequestDto, IEwcRecordAlertRequestDto
{
    public string DeviceNo { get; set; }
    public DateTime? BeginDate { get; set; }
    public DateTime? EndDate { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public bool? IsClosed { get; set; }
}

public class EwcRecordAlertPagedAndSortedResultRequestDto : EwcRecordAlertRequestDto
{
}
