/*
 * Alert-record event payload: the EwcRecordEto fields plus CloserName.
 */
namespace Zalvotia.Ics.Ewc.Records.Etos;

public class EwcRecordAlertEto : EwcRecordEto
{
    public string CloserName { get; set; }
}
