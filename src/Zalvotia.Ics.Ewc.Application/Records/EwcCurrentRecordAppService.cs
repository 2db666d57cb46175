/*
 * Receives environmental readings keyed by device number and keeps three stores in step: a history
 * record, a data row and one current record per device. Readings from devices with no client entry
 * are dropped. For devices with an area, wind values come from the cached area weather. After
 * saving, each measure is checked against the client's alert thresholds. An alert that is found is
 * opened or extended per client and measure, and a new one publishes a message-center event. The
 * read methods list current records only for devices that have a client, or fetch one record by
 * device number, optionally in a given tenant.
 */
using Zalvotia.Ics.DeviceHealth;
using Zalvotia.Ics.Ewc.Clients;
using Zalvotia.Ics.Ewc.Datas;
using Zalvotia.Ics.Ewc.Localization;
using Zalvotia.Ics.Ewc.Records.Dtos;
using Zalvotia.Ics.MessageCenter.Records.Etos;
using Zalvotia.Ics.Weather.Records.Dtos;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Caching;
using Volo.Abp.Data;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Json;
using Volo.Abp.MultiTenancy;

namespace Zalvotia.Ics.Ewc.Records;

/// <summary>
/// Gets and lists come from the read-only base under the policies below; CreateUpdateAsync is the
/// write path and calls the private alert helpers in order.
/// </summary>
public class EwcCurrentRecordAppService : ReadOnlyAppService<EwcCurrentRecord, EwcCurrentRecordDto, Guid, PagedAndSortedResultRequestDto>, IEwcCurrentRecordAppService
{
    /// <summary>
    /// Single and list reads both need the same "Ewc.Default" policy.
    /// </summary>
    protected override string GetPolicyName { get; set; } = "Ewc.Default";
    protected override string GetListPolicyName { get; set; } = "Ewc.Default";
    private readonly IEwcCurrentRecordRepository _repository;
    private readonly IEwcRecordRepository _recordRepository;
    private readonly IEwcRecordAlertRepository _recordAlertRepository;
    private readonly IEwcClientRepository _clientRepository;
    private readonly IEwcClientAlertRepository _ewcClientAlertRepository;
    private readonly IDeviceHealthCheckService _deviceHealthCheckService;
    private readonly IEwcDataRepository _dataRepository;

    /// <summary>
    /// Keyed by the client's WeatherAreaId; holds the latest weather for that area.
    /// </summary>
    private readonly IDistributedCache<WeatherNowRecordDto, Guid> _weatherNowRecordCache;
    private readonly IDistributedEventBus _distributedEventBus;
    /// <summary>
    /// Serializes the alert record into the published event's SourceData.
    /// </summary>
    private readonly IJsonSerializer JsonSerializer;
    public EwcCurrentRecordAppService(
        IDataFilter dataFilter, IEwcCurrentRecordRepository repository,
        IEwcRecordRepository recordRepository, IEwcRecordAlertRepository recordAlertRepository,
        IEwcClientRepository clientRepository,
        IEwcClientAlertRepository ewcClientAlertRepository,
        IDeviceHealthCheckService deviceHealthCheckService,
        IEwcDataRepository dataRepository,
        IDistributedCache<WeatherNowRecordDto, Guid> weatherNowRecordCache,
        IDistributedEventBus distributedEventBus,
        IJsonSerializer jsonSerializer) : base(repository)
    {
        _repository = repository;
        _recordRepository = recordRepository;
        _recordAlertRepository = recordAlertRepository;
        _clientRepository = clientRepository;
        _ewcClientAlertRepository = ewcClientAlertRepository;
        _deviceHealthCheckService = deviceHealthCheckService;
        _dataRepository = dataRepository;
        _weatherNowRecordCache = weatherNowRecordCache;
        _distributedEventBus = distributedEventBus;
        JsonSerializer = jsonSerializer;
        // Lets the L[...] lookups in SendWxMessageAsync resolve against EwcResource.
        LocalizationResource = typeof(EwcResource);
    }

    /// <summary>
    /// Current records whose device number has no matching client are left out; with no clients,
    /// deviceNos is empty and the result is an empty list.
    /// </summary>
    public virtual async Task<List<EwcCurrentRecordDto>> GetAllListAsync()
    {
        await CheckGetListPolicyAsync();
        var clients = await _clientRepository.GetListAsync();
        var deviceNos = clients.Select(item => item.DeviceNo).ToArray();

        var queryable = await _repository.GetQueryableAsync();
        var list = await _repository.AsyncExecuter.ToListAsync(queryable
            .Where(x => deviceNos.Contains(x.DeviceNo)));

        return await MapToGetListOutputDtosAsync(list);
    }

    /// <summary>
    /// Runs in whichever tenant is current, which GetByTenantIdAsync switches before calling it.
    /// </summary>
    public virtual async Task<EwcCurrentRecordDto> GetByDeviceNoAsync(string deviceNo)
    {
        var item = await _repository.GetByDeviceNoAsync(deviceNo);
        return await MapToGetListOutputDtoAsync(item);
    }

    /// <summary>
    /// The order is: health timestamp, wind override, history insert, data insert, current-record
    /// upsert, then alert checks. An unknown device returns null and stores nothing.
    /// </summary>
    public virtual async Task<EwcCurrentRecordDto?> CreateUpdateAsync(CreateUpdateEwcCurrentRecordDto input)
    {
        var client = await _clientRepository.GetCacheAsync(input.DeviceNo);
        if (client == null)
        {
            return null;
        }
        // Marks the device as reporting before any tenant switch, so the timestamp is set even if
        // a later step throws.
        await _deviceHealthCheckService.SetRecordTimeAsync("Ewc", input.DeviceNo);

        if (client.WeatherAreaId != null)
        {
            var weatherNow = await _weatherNowRecordCache.GetAsync(client.WeatherAreaId.Value);
            if (weatherNow != null)
            {
                // The cached area weather overwrites any wind values the device sent, so every
                // stored row and the wind alerts use the area weather.
                input.WindSpeed = weatherNow.WindSpeed;
                input.WindLevel = weatherNow.WindScale;
                // The 360-degree direction is split into eight 45-degree sectors: 100 gives 2, and
                // 360 gives 8, which % 8 folds back to 0.
                input.WindDirection = Convert.ToInt32(weatherNow.Wind360 / 45) % 8;
            }
        }

        // The inserts and the lookup below run under the client's tenant; TenantId is also set
        // explicitly on the history record.
        using (CurrentTenant.Change(client.TenantId))
        {
            // Every accepted reading adds a history row, whether or not a current record exists.
            var record = ObjectMapper.Map<CreateUpdateEwcCurrentRecordDto, EwcRecord>(input);
            record.TenantId = client.TenantId;
            record.ClientId = client.Id;
            record.ServerTime = DateTime.Now;
            await _recordRepository.InsertAsync(record);

            //数据保存
            var data = ObjectMapper.Map<CreateUpdateEwcCurrentRecordDto, EwcData>(input);
            data.ServerTime = DateTime.Now;
            // The data repository also takes the client id alongside the row.
            await _dataRepository.InsertAsync(client.Id, data);

            // Each device number has one current record: the first reading inserts it, and later
            // readings overwrite it.
            var entity = await _repository.GetByDeviceNoAsync(input.DeviceNo);
            if (entity == null)
            {
                entity = ObjectMapper.Map<CreateUpdateEwcCurrentRecordDto, EwcCurrentRecord>(input);
                entity.ServerTime = DateTime.Now;
                entity = await _repository.InsertAsync(entity);
            }
            else
            {
                // Maps the input onto the loaded entity in place, so its identity stays the same.
                ObjectMapper.Map(input, entity);
                entity.ServerTime = DateTime.Now;
                entity = await _repository.UpdateAsync(entity);
            }

            // All saves above are already done, so an alert failure is only logged and the current
            // record is still returned.
            try
            {
                //错误不进行处理
                await CheckRecordAlertAsync(client, input);
            }
            catch (Exception e)
            {
                Logger.LogError("报警数据异常：{0}", e.Message);
            }
            return await MapToGetOutputDtoAsync(entity);
        }
    }

    /// <summary>
    /// Eight measures are checked independently, so one reading can raise several alerts. A measure
    /// alerts only when threshold 1 is positive and exceeded. Thresholds 3 and 2 raise the level
    /// only when they are positive and exceeded, and a zero threshold disables that level.
    /// </summary>
    private async Task CheckRecordAlertAsync(EwcClient client, CreateUpdateEwcCurrentRecordDto input)
    {
        // A Guid.Empty AlertId means the client has no threshold set, so no checks run.
        if (client == null || client.AlertId == Guid.Empty)
        {
            return;
        }
        var alert = await _ewcClientAlertRepository.GetCacheAsync(client.AlertId);
        if (alert == null)
        {
            return;
        }
        // With thresholds 75/115/150 and Pm25 120, the reading exceeds 75 and 115 but not 150, so
        // the level is 3 → no, then 2 → yes, giving level 2.
        if (alert.Pm25Alert1 > 0 && input.Pm25 > alert.Pm25Alert1)
        {
            var alertLevel = 1;
            if (alert.Pm25Alert3 > 0 && input.Pm25 > alert.Pm25Alert3)
            {
                alertLevel = 3;
            }
            else if (alert.Pm25Alert2 > 0 && input.Pm25 > alert.Pm25Alert2)
            {
                alertLevel = 2;
            }
            await UpdateRecordAlertAsync(client, Enum.EwcNodeTypeEnum.PM25, alert.Id, alertLevel, input.Pm25,
                alert.Pm25Alert1, alert.Pm25Alert2, alert.Pm25Alert3, alert.SmsPhoneNumbers);
        }

        if (alert.Pm10Alert1 > 0 && input.Pm10 > alert.Pm10Alert1)
        {
            var alertLevel = 1;
            if (alert.Pm10Alert3 > 0 && input.Pm10 > alert.Pm10Alert3)
            {
                alertLevel = 3;
            }
            else if (alert.Pm10Alert2 > 0 && input.Pm10 > alert.Pm10Alert2)
            {
                alertLevel = 2;
            }
            await UpdateRecordAlertAsync(client, Enum.EwcNodeTypeEnum.PM10, alert.Id, alertLevel, input.Pm10,
                alert.Pm10Alert1, alert.Pm10Alert2, alert.Pm10Alert3, alert.SmsPhoneNumbers);
        }

        if (alert.TspAlert1 > 0 && input.Tsp > alert.TspAlert1)
        {
            var alertLevel = 1;
            if (alert.TspAlert3 > 0 && input.Tsp > alert.TspAlert3)
            {
                alertLevel = 3;
            }
            else if (alert.TspAlert2 > 0 && input.Tsp > alert.TspAlert2)
            {
                alertLevel = 2;
            }
            await UpdateRecordAlertAsync(client, Enum.EwcNodeTypeEnum.TSP, alert.Id, alertLevel, input.Tsp,
                alert.TspAlert1, alert.TspAlert2, alert.TspAlert3, alert.SmsPhoneNumbers);
        }

        if (alert.NoiseAlert1 > 0 && input.Noise > alert.NoiseAlert1)
        {
            var alertLevel = 1;
            if (alert.NoiseAlert3 > 0 && input.Noise > alert.NoiseAlert3)
            {
                alertLevel = 3;
            }
            else if (alert.NoiseAlert2 > 0 && input.Noise > alert.NoiseAlert2)
            {
                alertLevel = 2;
            }
            await UpdateRecordAlertAsync(client, Enum.EwcNodeTypeEnum.Noise, alert.Id, alertLevel, input.Noise,
                alert.NoiseAlert1, alert.NoiseAlert2, alert.NoiseAlert3, alert.SmsPhoneNumbers);
        }

        if (alert.TemperatureAlert1 > 0 && input.Temperature > alert.TemperatureAlert1)
        {
            var alertLevel = 1;
            if (alert.TemperatureAlert3 > 0 && input.Temperature > alert.TemperatureAlert3)
            {
                alertLevel = 3;
            }
            else if (alert.TemperatureAlert2 > 0 && input.Temperature > alert.TemperatureAlert2)
            {
                alertLevel = 2;
            }
            await UpdateRecordAlertAsync(client, Enum.EwcNodeTypeEnum.Temperature, alert.Id, alertLevel, input.Temperature,
                alert.TemperatureAlert1, alert.TemperatureAlert2, alert.TemperatureAlert3, alert.SmsPhoneNumbers);
        }

        if (alert.HumidityAlert1 > 0 && input.Humidity > alert.HumidityAlert1)
        {
            var alertLevel = 1;
            if (alert.HumidityAlert3 > 0 && input.Humidity > alert.HumidityAlert3)
            {
                alertLevel = 3;
            }
            else if (alert.HumidityAlert2 > 0 && input.Humidity > alert.HumidityAlert2)
            {
                alertLevel = 2;
            }
            await UpdateRecordAlertAsync(client, Enum.EwcNodeTypeEnum.Humidity, alert.Id, alertLevel, input.Humidity,
                alert.HumidityAlert1, alert.HumidityAlert2, alert.HumidityAlert3, alert.SmsPhoneNumbers);
        }

        // WindLevel and WindSpeed may have been replaced by the area weather in CreateUpdateAsync,
        // so these alerts can reflect the area rather than the device.
        if (alert.WindLevelAlert1 > 0 && input.WindLevel > alert.WindLevelAlert1)
        {
            var alertLevel = 1;
            if (alert.WindLevelAlert3 > 0 && input.WindLevel > alert.WindLevelAlert3)
            {
                alertLevel = 3;
            }
            else if (alert.WindLevelAlert2 > 0 && input.WindLevel > alert.WindLevelAlert2)
            {
                alertLevel = 2;
            }
            await UpdateRecordAlertAsync(client, Enum.EwcNodeTypeEnum.WindLevel, alert.Id, alertLevel, input.WindLevel,
                alert.WindLevelAlert1, alert.WindLevelAlert2, alert.WindLevelAlert3, alert.SmsPhoneNumbers);
        }

        if (alert.WindSpeedAlert1 > 0 && input.WindSpeed > alert.WindSpeedAlert1)
        {
            var alertLevel = 1;
            if (alert.WindSpeedAlert3 > 0 && input.WindSpeed > alert.WindSpeedAlert3)
            {
                alertLevel = 3;
            }
            else if (alert.WindSpeedAlert2 > 0 && input.WindSpeed > alert.WindSpeedAlert2)
            {
                alertLevel = 2;
            }
            await UpdateRecordAlertAsync(client, Enum.EwcNodeTypeEnum.WindSpeed, alert.Id, alertLevel, input.WindSpeed,
                alert.WindSpeedAlert1, alert.WindSpeedAlert2, alert.WindSpeedAlert3, alert.SmsPhoneNumbers);
        }
    }

    /// <summary>
    /// The cache holds at most one open alert per client and measure. A reading either starts a new
    /// alert or raises the maxima and end time of the cached one.
    /// </summary>
    private async Task UpdateRecordAlertAsync(EwcClient client, Enum.EwcNodeTypeEnum nodeType, Guid alertId,
        int alertLevel, double alertValue, double alertLevel1Value, double alertLevel2Value, double alertLevel3Value, string phoneNumbers)
    {
        var recordAlert = await _recordAlertRepository.GetCacheAsync(client.Id, nodeType);

        // The multi-tenant filter is off for these writes; TenantId is set by hand on new alerts.
        using (DataFilter.Disable<IMultiTenant>())
        {
            // With LastSmsTime 10:00, a reading at 10:31 finds 10:30 < 10:31 and starts a new
            // alert, while a reading at 10:20 extends the cached one.
            if (recordAlert == null || recordAlert.LastSmsTime.AddMinutes(30) < DateTime.Now)
            {
                // A new alert spans from 30 seconds before now to 1 minute after, with AlertSecond
                // 60, and starts open and unclosed.
                var dto = new CreateEwcRecordAlertDto()
                {
                    EndTime = DateTime.Now.AddMinutes(1),
                    ClientId = client.Id,
                    AlertId = alertId,
                    DeviceNo = client.DeviceNo,
                    NodeType = nodeType,
                    BeginTime = DateTime.Now.AddSeconds(-30),
                    AlertSecond = 60,
                    MaxAlertValue = alertValue,
                    MaxAlertLevel = alertLevel,
                    IsEnd = false,
                    IsClosed = false,
                    CloseTime = DateTime.MinValue,
                    Closer = Guid.Empty,
                    ClosedContent = null,
                    AlertLevel1Value = alertLevel1Value,
                    AlertLevel2Value = alertLevel2Value,
                    AlertLevel3Value = alertLevel3Value
                };
                recordAlert = ObjectMapper.Map<CreateEwcRecordAlertDto, EwcRecordAlert>(dto);
                recordAlert.TenantId = client.TenantId;
                // This method sets LastSmsTime only here; the update branch does not change it, so
                // the 30-minute window counts from when the alert was created.
                recordAlert.LastSmsTime = DateTime.Now;

                recordAlert = await _recordAlertRepository.InsertAsync(recordAlert);

                // A message is published only when an alert is created, not when one is extended.
                await SendWxMessageAsync(client, recordAlert);
            }
            else
            {
                // Keeps the running maximum value and level for the open alert.
                if (recordAlert.MaxAlertValue < alertValue)
                {
                    recordAlert.MaxAlertValue = alertValue;
                }
                if (recordAlert.MaxAlertLevel < alertLevel)
                {
                    recordAlert.MaxAlertLevel = alertLevel;
                }
                // Pushes the end time 30 seconds ahead and stores the current maxima.
                recordAlert = await _recordAlertRepository.UpdateAsync(recordAlert.Id, DateTime.Now.AddSeconds(30), recordAlert.MaxAlertValue, recordAlert.MaxAlertLevel);
            }
            
            // Refreshes the cache with the returned entity so the next reading for this client and
            // measure finds it.
            await _recordAlertRepository.SetCacheAsync(client.Id, nodeType, recordAlert);
        }
    }

    /// <summary>
    /// Switches to the given tenant, where null means the host, for the duration of the device
    /// lookup.
    /// </summary>
    public virtual async Task<EwcCurrentRecordDto> GetByTenantIdAsync(string deviceNo, Guid? tenantId)
    {
        using (CurrentTenant.Change(tenantId))
        {
            return await GetByDeviceNoAsync(deviceNo);
        }
    }

    private async Task SendWxMessageAsync(EwcClient client, EwcRecordAlert record)
    {
        // Clients without a message-center group get no message.
        if (client.MessageCenterGroupId == null)
        {
            return;
        }
        var model = new MessageCenterWxRecordEto()
        {
            Module = "Ewc",
            GroupId = client.MessageCenterGroupId.Value,
            TenantId = client.TenantId,
            SourceData = JsonSerializer.Serialize(record),
            Header = "",
            ClientName = client.Name,
            AlarmType = L["Ewc"],
            AlarmTime = DateTime.Now,
            Remark = L["AlarmMessageRemarkFormat", L["EwcNodeTypeEnum." + record.NodeType.ToString()],
                record.MaxAlertValue.ToString()+" "+L["EwcNodeTypeEnumUnit_"+record.NodeType.ToString()]],
            Url = "",
        };

        // This method only publishes the event; it does not deliver the message.
        await _distributedEventBus.PublishAsync(model);
    }
}
