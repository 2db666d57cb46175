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
using Zalvotia.Ics.Ewc.EntityFrameworkCore;

namespace Zalvotia.Ics.Ewc;

[DependsOn(typeof(EwcApplicationModule), typeof(EwcEntityFrameworkCoreModule))]
public class EwcApplicationTestModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddSingleton<PublishedEvents>();
        context.Services.AddTransient(typeof(IDistributedEventHandler<>), typeof(EventRecorder<>));
    }
}

public class PublishedEvents : List<object>
{
}

public class EventRecorder<TEvent> : IDistributedEventHandler<TEvent>
{
    private readonly PublishedEvents _events;

    public EventRecorder(PublishedEvents events)
    {
        _events = events;
    }

    public Task HandleEventAsync(TEvent eventData)
    {
        _events.Add(eventData);
        return Task.CompletedTask;
    }
}

// Starts the modules as the host does, over an in-memory SQLite database of its own.
public abstract class EwcTestBase : IAsyncLifetime
{
    protected static readonly Guid CloserId = Guid.NewGuid();
    private readonly SqliteConnection _connection;
    private IAbpApplicationWithInternalServiceProvider _application;
    private IServiceScope _scope;

    protected EwcTestBase()
    {
        _connection = new SqliteConnection($"Data Source=ewc{Guid.NewGuid():N};Mode=Memory;Cache=Shared");
        _connection.Open();
    }

    public async Task InitializeAsync()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["ConnectionStrings:Default"] = _connection.ConnectionString,
            ["Abp:Telemetry:IsEnabled"] = "false",
            ["Users:0:Id"] = CloserId.ToString(),
            ["Users:0:UserName"] = "closer",
            ["Users:0:Name"] = "Closer"
        }).Build();
        _application = await AbpApplicationFactory.CreateAsync<EwcApplicationTestModule>(options => options.Services.ReplaceConfiguration(configuration));
        await _application.InitializeAsync();
        _scope = _application.ServiceProvider.CreateScope();
    }

    public async Task DisposeAsync()
    {
        _scope.Dispose();
        await _application.ShutdownAsync();
        _application.Dispose();
        _connection.Dispose();
    }

    protected T Get<T>() => _scope.ServiceProvider.GetRequiredService<T>();

    protected PublishedEvents Events => Get<PublishedEvents>();

    // Signs in a user who holds the given permissions, for the rest of the calling test.
    protected static void Login(params string[] permissions)
    {
        Thread.CurrentPrincipal = new IdentityUser { Id = Guid.NewGuid(), UserName = "test", Permissions = permissions }.CreatePrincipal();
    }
}
