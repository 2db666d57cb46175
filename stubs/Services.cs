// Stand-in for ABP's Volo.Abp.Caching, Json, EventBus, Localization, Authorization, AutoMapper and ObjectMapping,
// each doing its work in process.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using AutoMapper.Internal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.ObjectMapping;

namespace Volo.Abp.Caching
{
    public interface IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
    {
        Task<TCacheItem> GetAsync(TCacheKey key);
        Task SetAsync(TCacheKey key, TCacheItem value);
        Task RemoveAsync(TCacheKey key);
    }

    public class DistributedCache<TCacheItem, TCacheKey> : IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
    {
        private readonly ConcurrentDictionary<string, TCacheItem> _items = new();

        public Task<TCacheItem> GetAsync(TCacheKey key) => Task.FromResult(_items.GetValueOrDefault($"{key}"));

        public Task SetAsync(TCacheKey key, TCacheItem value)
        {
            _items[$"{key}"] = value;
            return Task.CompletedTask;
        }

        public Task RemoveAsync(TCacheKey key)
        {
            _items.TryRemove($"{key}", out _);
            return Task.CompletedTask;
        }
    }
}

namespace Volo.Abp.Json
{
    public interface IJsonSerializer
    {
        string Serialize(object obj);
    }

    public class AbpSystemTextJsonSerializer : IJsonSerializer, ITransientDependency
    {
        public string Serialize(object obj) => JsonSerializer.Serialize(obj, JsonSerializerOptions.Web);
    }
}

namespace Volo.Abp.EventBus.Distributed
{
    public interface IDistributedEventHandler<in TEvent>
    {
        Task HandleEventAsync(TEvent eventData);
    }

    public interface IDistributedEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData) where TEvent : class;
        Task PublishAsync(Type eventType, object eventData);
    }

    // The receiving services (spray controller, message center, dashboards) are elsewhere: events go to the
    // handlers registered in this process and to the log.
    public class DistributedEventBus : IDistributedEventBus, ITransientDependency
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<DistributedEventBus> _logger;

        public DistributedEventBus(IServiceProvider serviceProvider, ILogger<DistributedEventBus> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        public Task PublishAsync<TEvent>(TEvent eventData) where TEvent : class => PublishAsync(typeof(TEvent), eventData);

        public async Task PublishAsync(Type eventType, object eventData)
        {
            _logger.LogInformation("Distributed event {EventType}: {EventData}", eventType.Name, JsonSerializer.Serialize(eventData, eventType));
            var handlerType = typeof(IDistributedEventHandler<>).MakeGenericType(eventType);
            foreach (var handler in _serviceProvider.GetServices(handlerType))
            {
                await (Task)handlerType.GetMethod("HandleEventAsync")!.Invoke(handler, new[] { eventData })!;
            }
        }
    }
}

namespace Volo.Abp.Localization
{
    // Texts come from the embedded JSON file Localization/{resource name without "Resource"}/*.json of the resource's assembly.
    public class JsonStringLocalizerFactory : IStringLocalizerFactory
    {
        private readonly ConcurrentDictionary<Type, IStringLocalizer> _localizers = new();

        public IStringLocalizer Create(Type resourceSource) => _localizers.GetOrAdd(resourceSource, type =>
        {
            var prefix = $".Localization.{type.Name.Replace("Resource", "")}.";
            var name = type.Assembly.GetManifestResourceNames().First(n => n.Contains(prefix) && n.EndsWith(".json"));
            using var stream = type.Assembly.GetManifestResourceStream(name)!;
            var texts = JsonDocument.Parse(stream).RootElement.GetProperty("texts").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString());
            return new JsonStringLocalizer(texts);
        });

        public IStringLocalizer Create(string baseName, string location) => throw new NotSupportedException();
    }

    public class JsonStringLocalizer : IStringLocalizer
    {
        private readonly Dictionary<string, string> _texts;

        public JsonStringLocalizer(Dictionary<string, string> texts)
        {
            _texts = texts;
        }

        public LocalizedString this[string name] =>
            _texts.TryGetValue(name, out var value) ? new LocalizedString(name, value) : new LocalizedString(name, name, true);

        public LocalizedString this[string name, params object[] arguments] =>
            new LocalizedString(name, string.Format(this[name].Value, arguments));

        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) => _texts.Select(t => new LocalizedString(t.Key, t.Value));
    }
}

namespace Volo.Abp.Authorization
{
    public class AbpAuthorizationException : AbpException
    {
        public AbpAuthorizationException(string message) : base(message)
        {
        }
    }

    // A permission is a policy that the user meets by holding a claim of that name.
    public class PermissionPolicyProvider : IAuthorizationPolicyProvider
    {
        public const string PermissionClaimType = "Permission";

        public Task<AuthorizationPolicy> GetPolicyAsync(string policyName) =>
            Task.FromResult(new AuthorizationPolicyBuilder().RequireClaim(PermissionClaimType, policyName).Build());

        public Task<AuthorizationPolicy> GetDefaultPolicyAsync() =>
            Task.FromResult(new AuthorizationPolicyBuilder().RequireAuthenticatedUser().Build());

        public Task<AuthorizationPolicy> GetFallbackPolicyAsync() => Task.FromResult<AuthorizationPolicy>(null);
    }
}

namespace Microsoft.AspNetCore.Authorization
{
    public static class AbpAuthorizationServiceExtensions
    {
        // The current user is Thread.CurrentPrincipal, which follows the async flow, as ABP's thread principal accessor.
        public static async Task<bool> IsGrantedAsync(this IAuthorizationService authorizationService, string policyName) =>
            (await authorizationService.AuthorizeAsync(Thread.CurrentPrincipal as ClaimsPrincipal ?? new ClaimsPrincipal(), policyName)).Succeeded;
    }
}

namespace Volo.Abp.ObjectMapping
{
    public interface IObjectMapper
    {
        TDestination Map<TSource, TDestination>(TSource source);
        TDestination Map<TSource, TDestination>(TSource source, TDestination destination);
    }
}

namespace Volo.Abp.AutoMapper
{
    public class AbpAutoMapperModule : AbpModule
    {
        // Builds the mapper at start, so a map that fails validation stops the application.
        public override void OnApplicationInitialization(ApplicationInitializationContext context)
        {
            context.ServiceProvider.GetService<IMapper>();
        }
    }

    public class AbpAutoMapperOptions
    {
        public List<(Assembly Assembly, bool Validate)> Maps { get; } = new();

        public void AddMaps<TModule>(bool validate = false) => Maps.Add((typeof(TModule).Assembly, validate));
    }

    public class AutoMapperObjectMapper : IObjectMapper
    {
        private readonly IMapper _mapper;

        public AutoMapperObjectMapper(IMapper mapper)
        {
            _mapper = mapper;
        }

        public TDestination Map<TSource, TDestination>(TSource source) => _mapper.Map<TSource, TDestination>(source);

        public TDestination Map<TSource, TDestination>(TSource source, TDestination destination) => _mapper.Map(source, destination);
    }

    public static class AbpAutoMapperServiceCollectionExtensions
    {
        public static IServiceCollection AddAutoMapperObjectMapper<TContext>(this IServiceCollection services)
        {
            services.TryAddSingleton<IMapper>(provider =>
            {
                var options = provider.GetRequiredService<IOptions<AbpAutoMapperOptions>>().Value;
                var configuration = new MapperConfiguration(cfg =>
                {
                    options.Maps.ForEach(map => cfg.AddMaps(map.Assembly));
                    // Id and the other server-set members keep non-public setters: they are never mapped onto.
                    cfg.Internal().ForAllMaps((typeMap, map) =>
                    {
                        foreach (var property in typeMap.DestinationType.GetProperties().Where(p => p.SetMethod is { IsPublic: false }))
                        {
                            map.ForMember(property.Name, o => o.Ignore());
                        }
                    });
                });
                if (options.Maps.Any(map => map.Validate))
                {
                    configuration.AssertConfigurationIsValid();
                }
                return configuration.CreateMapper();
            });
            services.TryAddTransient<IObjectMapper, AutoMapperObjectMapper>();
            return services;
        }
    }
}
