/*
 * A reading extended with an alert flag and an alert message.
 */
using Zalvotia.Ics.Ewc.Datas;

namespace Zalvotia.Ics.Ewc.Records;

public class EwcCurrentRecord : EwcData
{
    public bool IsAlert { get; set; }
    public string AlertMessage { get; set; }
}
