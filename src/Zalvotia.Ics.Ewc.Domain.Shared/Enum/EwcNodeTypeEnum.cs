/*
 * Eight measures an alert record can name; values 0 to 7 follow declaration order.
 */
namespace Zalvotia.Ics.Ewc.Enum;

public enum EwcNodeTypeEnum
{
    PM25,
    PM10,
    TSP,
    Noise,
    Temperature,
    Humidity,
    WindLevel,
    WindSpeed
}
