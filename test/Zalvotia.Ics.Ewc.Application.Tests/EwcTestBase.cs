/*
 * Test infrastructure that boots the application and EF Core modules against a private in-memory
 * SQLite database for each test instance and records every distributed event. A singleton
 * PublishedEvents list is shared by an open generic handler, which can be told to throw for one
 * event type. EwcTestBase opens the connection, points the Default connection string at it and
 * starts the application. Helpers resolve services in fresh scopes, set the current principal,
 * create a client with its own alert and post readings. Teardown disposes the scopes, then the
 * application, then the connection.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Identity;
using Volo.Abp.Modularity;
using Xunit;
using Zalvotia.Ics.Ewc.Clients;
using Zalvotia.Ics.Ewc.Clients.Dtos;
using Zalvotia.Ics.Ewc.EntityFrameworkCore;
using Zalvotia.Ics.Ewc.Records;
using Zalvotia.Ics.Ewc.Records.Dtos;

namespace Zalvotia.Ics.Ewc;

[DependsOn(typeof(EwcApplicationModule), typeof(EwcEntityFrameworkCoreModule))]
public class EwcApplicationTestModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddSingleton<PublishedEvents>();
        // Because this is an open generic registration, a handler resolved for any event type T is
        // an EventRecorder<T>, and all of them write to the one PublishedEvents.
        context.Services.AddTransient(typeof(IDistributedEventHandler<>), typeof(EventRecorder<>));
    }
}

public class PublishedEvents : List<object>
{
    /// <summary>
    /// Holds the event type whose recorder should throw; null makes every recorder succeed.
    /// </summary>
    public Type FailOn { get; set; }
}

public class EventRecorder<TEvent>(PublishedEvents events) : IDistributedEventHandler<TEvent>
{
    public Task HandleEventAsync(TEvent eventData)
    {
        events.Add(eventData);
        // The event is added before the throw, so an event whose handler fails still appears in
        // the list.
        return events.FailOn == typeof(TEvent) ? throw new InvalidOperationException("handler failed") : Task.CompletedTask;
    }
}

public abstract class EwcTestBase : IAsyncLifetime
{
    protected static readonly Guid CloserId = Guid.NewGuid();
    protected const string AllPermissions = "Ewc.Default Ewc.PenWuSetting Ewc.EwcClient.Create Ewc.EwcClient.Update Ewc.EwcClient.Delete "
        + "Ewc.EwcClientAlert.Create Ewc.EwcClientAlert.Update Ewc.EwcClientAlert.Delete Ewc.EwcRecordAlert Ewc.EwcRecordAlert.ViewAlert";
    /// <summary>
    /// The fresh Guid in the name gives each instance its own database, which lasts only while some
    /// connection to it stays open.
    /// </summary>
    private readonly SqliteConnection _connection = new($"Data Source=ewc{Guid.NewGuid():N};Mode=Memory;Cache=Shared");
    private IAbpApplicationWithInternalServiceProvider _application;
    private readonly List<IServiceScope> _scopes = new();

    public async Task InitializeAsync()
    {
        // This connection is opened first and kept open, so the database survives while the
        // application's own connections open and close.
        _connection.Open();
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["ConnectionStrings:Default"] = _connection.ConnectionString,
            ["Abp:Telemetry:IsEnabled"] = "false",
            ["Users:0:Id"] = CloserId.ToString(),
            ["Users:0:Name"] = "Closer"
        }).Build();
        _application = await AbpApplicationFactory.CreateAsync<EwcApplicationTestModule>(o => o.Services.ReplaceConfiguration(configuration));
        await _application.InitializeAsync();
    }

    public async Task DisposeAsync()
    {
        // Scoped services are released before the root provider shuts down.
        _scopes.ForEach(scope => scope.Dispose());
        await _application.ShutdownAsync();
        _application.Dispose();
        _connection.Dispose();
    }

    // Each call resolves in a scope of its own, as each request to the host does.
    protected T Get<T>()
    {
        // Scopes are kept rather than disposed here, so the returned services stay usable until
        // DisposeAsync.
        _scopes.Add(_application.ServiceProvider.CreateScope());
        return _scopes[^1].ServiceProvider.GetRequiredService<T>();
    }

    protected PublishedEvents Events => Get<PublishedEvents>();
    protected IEwcClientAppService Clients => Get<IEwcClientAppService>();
    protected IEwcClientAlertAppService Alerts => Get<IEwcClientAlertAppService>();
    protected IEwcRecordAppService Records => Get<IEwcRecordAppService>();

    /// <summary>
    /// With the default empty string, Split yields a single empty permission, so the user has no
    /// real permissions.
    /// </summary>
    protected static void Login(string permissions = "") =>
        Thread.CurrentPrincipal = new IdentityUser { UserName = "test", Permissions = permissions.Split(' ') }.CreatePrincipal();

    protected async Task<EwcClientDto> CreateClientAsync(string deviceNo, int index = 0, Guid? messageCenterGroupId = null)
    {
        var alert = await Alerts.CreateAsync(
            new CreateUpdateEwcClientAlertDto { Name = "Alert " + deviceNo, Pm10Alert1 = 80, Pm10Alert2 = 150, Pm10Alert3 = 250 });
        return await Clients.CreateAsync(new CreateUpdateEwcClientDto
        {
            DeviceNo = deviceNo, Name = "Client " + deviceNo, Index = index, AlertId = alert.Id, MessageCenterGroupId = messageCenterGroupId
        });
    }

    protected Task<EwcCurrentRecordDto> PostAsync(string deviceNo, double pm10, DateTime? clientTime = null) =>
        Get<IEwcCurrentRecordAppService>().CreateUpdateAsync(
            new CreateUpdateEwcCurrentRecordDto { DeviceNo = deviceNo, Pm10 = pm10, ClientTime = clientTime ?? DateTime.Now });
}
