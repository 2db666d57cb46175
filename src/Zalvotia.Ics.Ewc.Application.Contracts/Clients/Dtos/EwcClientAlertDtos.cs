/*
 * Alert profile as the API exchanges it: a name, one string of SMS phone numbers, and three
 * numbered threshold values for each of the eight measures in EwcNodeTypeEnum, from Pm25 to
 * WindSpeed. One class serves as both create and update input, and the output form only adds the
 * Id. The property names match EwcClientAlert one for one.
 */
using System;

namespace Zalvotia.Ics.Ewc.Clients.Dtos;

public class CreateUpdateEwcClientAlertDto
{
    public string Name { get; set; }
    public string SmsPhoneNumbers { get; set; }
    public double Pm25Alert1 { get; set; }
    public double Pm25Alert2 { get; set; }
    public double Pm25Alert3 { get; set; }
    public double Pm10Alert1 { get; set; }
    public double Pm10Alert2 { get; set; }
    public double Pm10Alert3 { get; set; }
    public double TspAlert1 { get; set; }
    public double TspAlert2 { get; set; }
    public double TspAlert3 { get; set; }
    public double NoiseAlert1 { get; set; }
    public double NoiseAlert2 { get; set; }
    public double NoiseAlert3 { get; set; }
    public double TemperatureAlert1 { get; set; }
    public double TemperatureAlert2 { get; set; }
    public double TemperatureAlert3 { get; set; }
    public double HumidityAlert1 { get; set; }
    public double HumidityAlert2 { get; set; }
    public double HumidityAlert3 { get; set; }
    public double WindLevelAlert1 { get; set; }
    public double WindLevelAlert2 { get; set; }
    public double WindLevelAlert3 { get; set; }
    public double WindSpeedAlert1 { get; set; }
    public double WindSpeedAlert2 { get; set; }
    public double WindSpeedAlert3 { get; set; }
}

public class EwcClientAlertDto : CreateUpdateEwcClientAlertDto
{
    public Guid Id { get; set; }
}
