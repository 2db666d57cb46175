/*
 * Tests the Ewc application services end to end through the EwcTestBase helpers: CRUD and
 * permission checks on clients and alert settings, then posting readings and checking current
 * records, history, reports, ten-minute slots, alerts and badge counts. Each test first sets the
 * caller's permissions with Login, creates clients with CreateClientAsync and feeds readings
 * through PostAsync. It then asserts on the service results, on the repositories and on Events,
 * the collection of objects published during the test. Tenant scope is switched with
 * ICurrentTenant.Change blocks, so where a client or reading is created decides which queries can
 * see it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Entities.Events.Distributed;
using Volo.Abp.MultiTenancy;
using Xunit;
using Zalvotia.Ics.DeviceHealth;
using Zalvotia.Ics.Ewc.Clients;
using Zalvotia.Ics.Ewc.Clients.Dtos;
using Zalvotia.Ics.Ewc.Clients.Etos;
using Zalvotia.Ics.Ewc.Enum;
using Zalvotia.Ics.Ewc.PenWu.Etos;
using Zalvotia.Ics.Ewc.Records;
using Zalvotia.Ics.Ewc.Records.Dtos;
using Zalvotia.Ics.Ewc.Records.Etos;
using Zalvotia.Ics.MessageCenter.Records.Etos;
using Zalvotia.Ics.MessageNumber;
using Zalvotia.Ics.MessageNumber.Toolbars;
using Zalvotia.Ics.Weather.Records.Dtos;

namespace Zalvotia.Ics.Ewc;

public class ClientTests : EwcTestBase
{
    /// <summary>
    /// Client D2 is created before D1 but given Index 2, so the list order checked below is not
    /// creation order.
    /// </summary>
    [Fact]
    public async Task Clients_and_alert_settings_are_created_listed_updated_and_deleted()
    {
        Login(AllPermissions);
        var second = await CreateClientAsync("D2", 2);
        var first = await CreateClientAsync("D1", 1);
        // Creating a second client with a used device number is refused with a message that names
        // the device number.
        Assert.Equal("设备号【D1】已被使用，无法添加！", (await Assert.ThrowsAsync<UserFriendlyException>(() => Clients.CreateAsync(new CreateUpdateEwcClientDto { DeviceNo = "D1" }))).Message);
        // Moving another client onto a used number is refused too, while the next update keeps
        // D2's own number and goes through.
        await Assert.ThrowsAsync<UserFriendlyException>(() => Clients.UpdateAsync(second.Id, new CreateUpdateEwcClientDto { DeviceNo = "D1" }));
        await Clients.UpdateAsync(second.Id, new CreateUpdateEwcClientDto { DeviceNo = "D2", Name = "Renamed", AlertId = second.AlertId, Index = 2 });
        Assert.Equal("Renamed", (await Clients.GetAsync(second.Id)).Name);
        // Each client gets its own alert setting named after its device, so sorting on Index
        // descending yields D2's alert before D1's.
        var page = await Clients.GetListAsync(new PagedAndSortedResultRequestDto { Sorting = "Index desc" });
        Assert.Equal(new[] { "Alert D2", "Alert D1" }, page.Items.Select(x => x.AlertName));
        // The client created second comes back first; Index and DeviceNo both put D1 ahead here.
        Assert.Equal(new[] { first.Id, second.Id }, (await Clients.GetAllListAsync()).Select(x => x.Id));
        await Clients.DeleteAsync(first.Id);
        Assert.Equal(second.Id, Assert.Single(await Clients.GetAllListAsync()).Id);
        // Only the two successful creates and the one successful update publish events; the
        // refused update publishes nothing.
        Assert.Equal(2, Events.OfType<EntityCreatedEto<EwcClientEto>>().Count());
        Assert.Single(Events.OfType<EntityUpdatedEto<EwcClientEto>>());
        var deleted = Assert.Single(Events.OfType<EntityDeletedEto<EwcClientEto>>()).Entity;
        // The deleted client's event carries its Id and device number but a null AlertName.
        Assert.Equal((first.Id, "D1", null), (deleted.Id, deleted.DeviceNo, deleted.AlertName));

        await Alerts.UpdateAsync(first.AlertId, new CreateUpdateEwcClientAlertDto { Name = "B", NoiseAlert1 = 75 });
        Assert.Equal(75, (await Alerts.GetAsync(first.AlertId)).NoiseAlert1);
        // Two alert settings exist, one per client, so deleting the first leaves only the
        // second's.
        Assert.Equal(2, (await Alerts.GetListAsync(new PagedAndSortedResultRequestDto())).TotalCount);
        await Alerts.DeleteAsync(first.AlertId);
        Assert.Equal(second.AlertId, Assert.Single(await Alerts.GetAllListAsync()).Id);
    }

    /// <summary>
    /// T1 lives in a tenant and H1 in the host, yet the host cannot reuse T1, so the uniqueness
    /// check spans tenants. The overload taking a tenant id lists only that tenant's clients, and
    /// the plain overload lists only the host's.
    /// </summary>
    [Fact]
    public async Task Device_numbers_are_unique_across_tenants_and_the_tenant_overload_lists_that_tenant_only()
    {
        Login(AllPermissions);
        var tenantId = Guid.NewGuid();
        using (Get<ICurrentTenant>().Change(tenantId))
        {
            await CreateClientAsync("T1");
        }
        await CreateClientAsync("H1");
        await Assert.ThrowsAsync<UserFriendlyException>(() => CreateClientAsync("T1"));
        Assert.Equal("T1", Assert.Single(await Clients.GetAllListAsync(tenantId)).DeviceNo);
        Assert.Equal("H1", Assert.Single(await Clients.GetAllListAsync()).DeviceNo);
    }

    /// <summary>
    /// Spraying is refused until the client has a spray device number, then refused again while its
    /// spray time is 0; only with PenlinTimePm10 at 60 does a call with 30 publish one
    /// PenWuSettingEto stamped with today's server date.
    /// </summary>
    [Fact]
    public async Task Spray_setting_publishes_its_eto_or_is_refused()
    {
        Login(AllPermissions);
        var client = await CreateClientAsync("D1");
        var input = new CreateUpdateEwcClientDto { DeviceNo = "D1", AlertId = client.AlertId };
        Assert.Equal("喷淋设备号不存在！", (await Assert.ThrowsAsync<UserFriendlyException>(() => Clients.PenWuSettingAsync(client.Id, 30))).Message);
        input.PenlinDeviceNo = "P1";
        await Clients.UpdateAsync(client.Id, input);
        Assert.Equal("喷淋时长为0，无法设置！", (await Assert.ThrowsAsync<UserFriendlyException>(() => Clients.PenWuSettingAsync(client.Id, 30))).Message);
        input.PenlinTimePm10 = 60;
        await Clients.UpdateAsync(client.Id, input);
        await Clients.PenWuSettingAsync(client.Id, 30);
        var eto = Assert.Single(Events.OfType<PenWuSettingEto>());
        Assert.Equal((client.Id, "P1", 30, DateTime.Today), (eto.ClientId, eto.PenlinDeviceNo, eto.Time, eto.ServerTime.Date));

        // With only Ewc.Default a client can still be read, but every spray, create, update and
        // delete call below throws.
        Login("Ewc.Default");
        await Clients.GetAsync(client.Id);
        foreach (var call in new Func<Task>[]
                 {
                     () => Clients.PenWuSettingAsync(client.Id, 30), () => Clients.CreateAsync(new CreateUpdateEwcClientDto()),
                     () => Clients.UpdateAsync(client.Id, input), () => Clients.DeleteAsync(client.Id),
                     () => Alerts.CreateAsync(new CreateUpdateEwcClientAlertDto()), () => Alerts.DeleteAsync(client.AlertId),
                     () => Alerts.UpdateAsync(client.AlertId, new CreateUpdateEwcClientAlertDto())
                 })
        {
            await Assert.ThrowsAsync<AbpAuthorizationException>(call);
        }
        // With no permissions even the reads and full lists throw.
        Login();
        await Assert.ThrowsAsync<AbpAuthorizationException>(() => Alerts.GetAsync(client.AlertId));
        await Assert.ThrowsAsync<AbpAuthorizationException>(Alerts.GetAllListAsync);
        await Assert.ThrowsAsync<AbpAuthorizationException>(Clients.GetAllListAsync);
    }
}

public class RecordTests : EwcTestBase
{
    /// <summary>
    /// A new service is resolved on each access.
    /// </summary>
    private IEwcCurrentRecordAppService Current => Get<IEwcCurrentRecordAppService>();

    /// <summary>
    /// A reading for an unknown device returns null and stores nothing. Once the client exists in a
    /// tenant with a weather area, readings take wind data from the cache entry keyed by that area.
    /// Both posts return the same Id, so a device keeps one current record that each reading
    /// overwrites. In that record WindScale 2 becomes WindLevel 2 and Wind360 315 becomes
    /// WindDirection 7.
    /// </summary>
    [Fact]
    public async Task A_reading_is_stored_in_the_clients_tenant_with_the_weather_and_read_back()
    {
        Login(AllPermissions);
        Assert.Null(await PostAsync("D1", 50));
        Assert.Empty(await Get<IEwcCurrentRecordRepository>().GetListAsync());
        var tenantId = Guid.NewGuid();
        var areaId = Guid.NewGuid();
        EwcClientDto client;
        using (Get<ICurrentTenant>().Change(tenantId))
        {
            client = await CreateClientAsync("D1");
            await Clients.UpdateAsync(client.Id, new CreateUpdateEwcClientDto { DeviceNo = "D1", Name = "Client D1", WeatherAreaId = areaId });
        }
        await Get<IDistributedCache<WeatherNowRecordDto, Guid>>().SetAsync(areaId, new WeatherNowRecordDto { WindSpeed = 3.5, WindScale = 2, Wind360 = 315 });
        var first = await PostAsync("D1", 50, DateTime.Today.AddHours(1));
        var second = await PostAsync("D1", 60, DateTime.Today.AddHours(2));
        Assert.Equal((first.Id, 60.0, 3.5, 2.0, 7), (second.Id, second.Pm10, second.WindSpeed, second.WindLevel, second.WindDirection));
        // Each stored reading is also reported to device health under the key ("Ewc", device
        // number).
        Assert.True(((DeviceHealthCheckService)Get<IDeviceHealthCheckService>()).RecordTimes.ContainsKey(("Ewc", "D1")));
        Assert.Equal(60, (await Current.GetByTenantIdAsync("D1", tenantId)).Pm10);

        var request = new EwcRecordReportRequestDto { DeviceNo = "D1", BeginDate = DateTime.Today, EndDate = DateTime.Today };
        // History is stored in the client's tenant, so the host's report is empty, while inside
        // the tenant both readings appear with the client's name.
        Assert.Empty(await Records.GetReportListAsync(request));
        using (Get<ICurrentTenant>().Change(tenantId))
        {
            var report = await Records.GetReportListAsync(request);
            Assert.Equal(new[] { 50.0, 60.0 }, report.Select(x => x.Pm10).Order());
            Assert.All(report, x => Assert.Equal("Client D1", x.ClientName));
            Assert.Equal(report[0].Pm10, (await Records.GetAsync(report[0].Id)).Pm10);
        }
        // A StartTime of 01:30 excludes the 01:00 reading and keeps only the 02:00 one.
        var page = await Records.GetListAsync(new EwcRecordPagedAndSortedResultRequestDto { ClientId = client.Id, StartTime = DateTime.Today.AddHours(1.5) });
        Assert.Equal((1, 60.0), (page.TotalCount, page.Items[0].Pm10));
        // The published history events carry no client name, although the report shows one.
        Assert.Equal(2, Events.OfType<EntityCreatedEto<EwcRecordEto>>().Count(e => e.Entity.DeviceNo == "D1" && e.Entity.ClientName == null));
    }

    /// <summary>
    /// D2's reading stays stored after its client is deleted. GetAllListAsync lists only D1, while
    /// lookup by device number, paging and GetAsync still return stored records. Readings from D2
    /// are then refused with null.
    /// </summary>
    [Fact]
    public async Task Current_readings_list_only_devices_of_a_client_and_changed_settings_are_not_served_from_the_cache()
    {
        Login(AllPermissions);
        var gone = await CreateClientAsync("D2");
        var client = await CreateClientAsync("D1");
        await PostAsync("D2", 10);
        var current = await PostAsync("D1", 20);
        await Clients.DeleteAsync(gone.Id);
        Assert.Null(await PostAsync("D2", 10));
        Assert.Equal(current.Id, Assert.Single(await Current.GetAllListAsync()).Id);
        Assert.Equal(10, (await Current.GetByDeviceNoAsync("D2")).Pm10);
        Assert.Equal(2, (await Current.GetListAsync(new PagedAndSortedResultRequestDto())).TotalCount);
        Assert.Equal(20, (await Current.GetAsync(current.Id)).Pm10);

        Assert.Empty(await Get<IEwcRecordAlertRepository>().GetListAsync());
        // Lowering PM10 level 1 to 10 makes the next reading of 20 open an alert, so the changed
        // setting is applied at once.
        await Alerts.UpdateAsync(client.AlertId, new CreateUpdateEwcClientAlertDto { Pm10Alert1 = 10 });
        await PostAsync("D1", 20);
        Assert.Single(await Get<IEwcRecordAlertRepository>().GetListAsync());
        // After D1's client is renumbered to D3, readings from D1 are refused.
        await Clients.UpdateAsync(client.Id, new CreateUpdateEwcClientDto { DeviceNo = "D3" });
        Assert.Null(await PostAsync("D1", 20));
    }

    /// <summary>
    /// 145 slots is 24 hours times 6 ten-minute slots plus one more. Readings at 00:12 and 00:15
    /// both land in slot 1, which starts at 00:10. That slot keeps the larger Pm25 (40 over 10) and
    /// Tsp (30 over 20) but the later reading's wind direction (5, not 3).
    /// </summary>
    [Fact]
    public async Task Today_list_has_145_ten_minute_slots_with_the_largest_values_and_the_last_wind_direction()
    {
        Login(AllPermissions);
        await CreateClientAsync("D1");
        var reading = new CreateUpdateEwcCurrentRecordDto { DeviceNo = "D1", ClientTime = DateTime.Today.AddMinutes(12), Tsp = 30, Pm25 = 10, WindDirection = 3 };
        await Current.CreateUpdateAsync(reading);
        (reading.ClientTime, reading.Tsp, reading.Pm25, reading.WindDirection) = (DateTime.Today.AddMinutes(15), 20, 40, 5);
        await Current.CreateUpdateAsync(reading);
        var slots = await Records.GetTodayListAsync("D1");
        Assert.Equal(145, slots.Count);
        Assert.Equal((DateTime.Today.AddMinutes(10), 40.0, 30.0, 5), (slots[1].ClientTime, slots[1].Pm25, slots[1].Tsp, slots[1].WindDirection));
    }

    /// <summary>
    /// Readings of 100, 300 and 50 within 30 minutes merge into one PM10 alert whose level and
    /// value rise to the worst seen, 3 and 300. Only one message is sent, quoting the opening value
    /// 100.
    /// </summary>
    [Fact]
    public async Task A_reading_over_a_threshold_opens_an_alert_at_the_highest_level_merged_for_30_minutes()
    {
        Login(AllPermissions);
        var groupId = Guid.NewGuid();
        var client = await CreateClientAsync("D1", messageCenterGroupId: groupId);
        await PostAsync("D1", 100);
        await PostAsync("D1", 300);
        await PostAsync("D1", 50);
        var repository = Get<IEwcRecordAlertRepository>();
        var alert = Assert.Single(await repository.GetListAsync());
        Assert.Equal((EwcNodeTypeEnum.PM10, 3, 300.0, client.Id), (alert.NodeType, alert.MaxAlertLevel, alert.MaxAlertValue, alert.ClientId));
        var message = Assert.Single(Events.OfType<MessageCenterWxRecordEto>());
        Assert.Equal((groupId, "扬尘", "PM10超标，当前值：100 μg/m³"), (message.GroupId, message.AlarmType, message.Remark));
        Assert.Single(Events.OfType<EntityUpdatedEto<EwcRecordAlertEto>>(), e => e.Entity.CloserName == null);

        (await repository.GetCacheAsync(client.Id, EwcNodeTypeEnum.PM10)).LastSmsTime = DateTime.Now.AddMinutes(-31);
        await PostAsync("D1", 160);
        Assert.Equal(new[] { 3, 2 }, (await repository.GetListAsync()).OrderBy(x => x.BeginTime).Select(x => x.MaxAlertLevel));

        // While publishing the message event fails, a reading that would alert is still stored and
        // returned.
        Events.FailOn = typeof(MessageCenterWxRecordEto);
        await CreateClientAsync("D2", messageCenterGroupId: groupId);
        Assert.Equal(100, (await PostAsync("D2", 100)).Pm10);
    }

    /// <summary>
    /// An open alert is listed under its client's name and counted by the message-number
    /// contributor. Deleting the client drops it from the open list and that count, but the
    /// app-service contributor still counts 1 under key "Ewc".
    /// </summary>
    [Fact]
    public async Task Alerts_are_listed_with_names_closed_and_counted_for_those_who_may_view_them()
    {
        Login(AllPermissions);
        var client = await CreateClientAsync("D1");
        await PostAsync("D1", 100);
        var alerts = Get<IEwcRecordAlertAppService>();
        var open = new EwcRecordAlertPagedAndSortedResultRequestDto { IsClosed = false, BeginDate = DateTime.Today, EndDate = DateTime.Today };
        var alert = Assert.Single((await alerts.GetListAsync(open)).Items);
        Assert.Equal("Client D1", alert.ClientName);
        Assert.Equal(1, (await Get<IMessageNumberContributor>().GetInfoAsync()).Count);
        await Clients.DeleteAsync(client.Id);
        Assert.Empty((await alerts.GetListAsync(open)).Items);
        Assert.Equal(0, (await Get<IMessageNumberContributor>().GetInfoAsync()).Count);
        var info = await Get<IMessageNumberAppServiceContributor>().GetInfoAsync();
        Assert.Equal(("Ewc", "扬尘监测", 1), (info.Key, info.Name, info.Count));

        // Closing with an unknown closer id leaves CloserName null; closing with CloserId fills in
        // "Closer".
        await alerts.SetClose(alert.Id, true, Guid.NewGuid(), DateTime.Now, "");
        Assert.Null((await alerts.GetAsync(alert.Id)).CloserName);
        await alerts.SetClose(alert.Id, true, CloserId, DateTime.Now, "done");
        Assert.Equal("Closer", (await alerts.GetAsync(alert.Id)).CloserName);
        Assert.Empty((await alerts.GetListAsync(new EwcRecordAlertPagedAndSortedResultRequestDto { DeviceNo = "D1", IsClosed = false })).Items);
        var report = new EwcRecordAlertRequestDto { DeviceNo = "D1" };
        Assert.Equal("Closer", Assert.Single(await alerts.GetReportListAsync(report)).CloserName);
        // The alert count is still 1 after the alert is closed.
        Assert.Equal(1, await alerts.GetAlertCountAsync());

        // Without the ViewAlert permission, lists and reports come back empty and the count is 0
        // rather than throwing.
        Login(AllPermissions.Replace(" Ewc.EwcRecordAlert.ViewAlert", ""));
        Assert.Empty((await alerts.GetListAsync(new EwcRecordAlertPagedAndSortedResultRequestDto { DeviceNo = "D1" })).Items);
        Assert.Equal(0, (await Get<IMessageNumberAppServiceContributor>().GetInfoAsync()).Count);
        Assert.Empty(await alerts.GetReportListAsync(report));
        // With only Ewc.Default, get, report and close throw, and with no permissions the
        // contributors return null.
        Login("Ewc.Default");
        await Assert.ThrowsAsync<AbpAuthorizationException>(() => alerts.GetAsync(alert.Id));
        await Assert.ThrowsAsync<AbpAuthorizationException>(() => alerts.GetReportListAsync(report));
        await Assert.ThrowsAsync<AbpAuthorizationException>(() => alerts.SetClose(alert.Id, false, CloserId, DateTime.Now, ""));
        Login();
        await Assert.ThrowsAsync<AbpAuthorizationException>(Current.GetAllListAsync);
        Assert.Null(await Get<IMessageNumberContributor>().GetInfoAsync());
        Assert.Null(await Get<IMessageNumberAppServiceContributor>().GetInfoAsync());
    }
}
