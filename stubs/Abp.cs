// Stand-in for the parts of ABP not served here and for the sign-in and identity services (users from configuration).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using AutoMapper.Internal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.Authorization;
using Volo.Abp.Caching;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Events.Distributed;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Identity;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.ObjectMapping;

namespace Volo.Abp.Application
{
    public class AbpDddApplicationModule : AbpModule
    {
        public override void PreConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddConventionalRegistrar(new ApplicationServiceRegistrar());
        }

        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddSingleton(typeof(IDistributedCache<,>), typeof(DistributedCache<,>));
            context.Services.Replace(ServiceDescriptor.Singleton<IStringLocalizerFactory, JsonStringLocalizerFactory>());
            context.Services.AddAuthorization();
            context.Services.Replace(ServiceDescriptor.Singleton<IAuthorizationPolicyProvider, PermissionPolicyProvider>());
        }
    }

    // ABP Core does no property injection: application services are built here and given the provider.
    public class ApplicationServiceRegistrar : ConventionalRegistrarBase
    {
        public override void AddType(IServiceCollection services, Type type)
        {
            if (!typeof(Services.ApplicationService).IsAssignableFrom(type) || type.IsAbstract || type.IsGenericTypeDefinition)
            {
                return;
            }
            services.AddTransient(type, provider =>
            {
                var service = (Services.ApplicationService)ActivatorUtilities.CreateInstance(provider, type);
                service.LazyServiceProvider = provider.GetRequiredService<IAbpLazyServiceProvider>();
                return service;
            });
            foreach (var exposed in GetExposedServiceTypes(type).Where(t => t != type))
            {
                services.AddTransient(exposed, provider => provider.GetRequiredService(type));
            }
        }
    }
}

namespace Volo.Abp.Application.Dtos
{
    public class PagedAndSortedResultRequestDto
    {
        public int SkipCount { get; set; }
        /// <summary>
        /// Nothing in this stub bounds SkipCount or MaxResultCount, while ABP validates them and
        /// rejects a MaxResultCount above its default cap of 1000.
        /// </summary>
        public int MaxResultCount { get; set; } = 10;
        public string Sorting { get; set; }
    }

    public record PagedResultDto<T>(long TotalCount, IReadOnlyList<T> Items);
}

namespace Volo.Abp.Application.Services
{
    public interface IApplicationService : IRemoteService
    {
    }

    public interface IReadOnlyAppService<TEntityDto, in TKey, in TGetListInput> : IApplicationService
    {
        Task<TEntityDto> GetAsync(TKey id);
        Task<PagedResultDto<TEntityDto>> GetListAsync(TGetListInput input);
    }

    public interface ICrudAppService<TEntityDto, in TKey, in TGetListInput, in TCreateInput, in TUpdateInput>
        : IReadOnlyAppService<TEntityDto, TKey, TGetListInput>
    {
        Task<TEntityDto> CreateAsync(TCreateInput input);
        Task<TEntityDto> UpdateAsync(TKey id, TUpdateInput input);
        Task DeleteAsync(TKey id);
    }

    public abstract class ApplicationService : IApplicationService
    {
        private IStringLocalizer _localizer;

        public IAbpLazyServiceProvider LazyServiceProvider { get; set; }
        protected Type ObjectMapperContext { get; set; }
        protected Type LocalizationResource { get; set; }
        protected IObjectMapper ObjectMapper => LazyServiceProvider.LazyGetRequiredService<IObjectMapper>();
        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();
        protected IDataFilter DataFilter => LazyServiceProvider.LazyGetRequiredService<IDataFilter>();
        protected IAuthorizationService AuthorizationService => LazyServiceProvider.LazyGetRequiredService<IAuthorizationService>();
        protected ILogger Logger => LazyServiceProvider.LazyGetRequiredService<ILoggerFactory>().CreateLogger(GetType().FullName);
        protected IStringLocalizer L => _localizer ??= LazyServiceProvider.LazyGetRequiredService<IStringLocalizerFactory>().Create(LocalizationResource);

        protected async Task CheckPolicyAsync(string policyName)
        {
            if (!string.IsNullOrEmpty(policyName) && !await AuthorizationService.IsGrantedAsync(policyName))
            {
                throw new AbpAuthorizationException($"Authorization failed! Given policy has not granted: {policyName}");
            }
        }
    }

    public abstract class ReadOnlyAppService<TEntity, TEntityDto, TKey, TGetListInput> : ApplicationService,
        IReadOnlyAppService<TEntityDto, TKey, TGetListInput>
        where TEntity : class
    {
        protected ReadOnlyAppService(IRepository<TEntity, TKey> repository)
        {
            Repository = repository;
        }

        protected IRepository<TEntity, TKey> Repository { get; }
        protected virtual string GetPolicyName { get; set; }
        protected virtual string GetListPolicyName { get; set; }

        public virtual async Task<TEntityDto> GetAsync(TKey id)
        {
            await CheckPolicyAsync(GetPolicyName);
            return await MapToGetOutputDtoAsync(await Repository.GetAsync(id));
        }

        public virtual async Task<PagedResultDto<TEntityDto>> GetListAsync(TGetListInput input)
        {
            await CheckGetListPolicyAsync();
            var query = await CreateFilteredQueryAsync(input);
            var totalCount = await Repository.AsyncExecuter.CountAsync(query);
            var paging = input as PagedAndSortedResultRequestDto;
            query = string.IsNullOrWhiteSpace(paging?.Sorting) ? ApplyDefaultSorting(query) : query.OrderBy(paging.Sorting);
            if (paging != null)
            {
                query = query.PageBy(paging.SkipCount, paging.MaxResultCount);
            }
            var entities = await Repository.AsyncExecuter.ToListAsync(query);
            return new PagedResultDto<TEntityDto>(totalCount, await MapToGetListOutputDtosAsync(entities));
        }

        protected virtual Task CheckGetListPolicyAsync() => CheckPolicyAsync(GetListPolicyName);

        protected virtual async Task<IQueryable<TEntity>> CreateFilteredQueryAsync(TGetListInput input) => await Repository.GetQueryableAsync();

        protected virtual IQueryable<TEntity> ApplyDefaultSorting(IQueryable<TEntity> query) => query;

        protected virtual Task<TEntityDto> MapToGetOutputDtoAsync(TEntity entity) => Task.FromResult(ObjectMapper.Map<TEntity, TEntityDto>(entity));

        protected virtual Task<TEntityDto> MapToGetListOutputDtoAsync(TEntity entity) => MapToGetOutputDtoAsync(entity);

        protected virtual async Task<List<TEntityDto>> MapToGetListOutputDtosAsync(List<TEntity> entities)
        {
            var dtos = new List<TEntityDto>();
            foreach (var entity in entities)
            {
                dtos.Add(await MapToGetListOutputDtoAsync(entity));
            }
            return dtos;
        }
    }

    public abstract class CrudAppService<TEntity, TEntityDto, TKey, TGetListInput, TCreateInput, TUpdateInput>
        : ReadOnlyAppService<TEntity, TEntityDto, TKey, TGetListInput>,
        ICrudAppService<TEntityDto, TKey, TGetListInput, TCreateInput, TUpdateInput>
        where TEntity : class
    {
        protected CrudAppService(IRepository<TEntity, TKey> repository) : base(repository)
        {
        }

        protected virtual string CreatePolicyName { get; set; }
        protected virtual string UpdatePolicyName { get; set; }
        protected virtual string DeletePolicyName { get; set; }

        public virtual async Task<TEntityDto> CreateAsync(TCreateInput input)
        {
            await CheckPolicyAsync(CreatePolicyName);
            var entity = ObjectMapper.Map<TCreateInput, TEntity>(input);
            if (entity is IMultiTenant && CurrentTenant.Id.HasValue)
            {
                typeof(TEntity).GetProperty(nameof(IMultiTenant.TenantId))!.SetValue(entity, CurrentTenant.Id);
            }
            return await MapToGetOutputDtoAsync(await Repository.InsertAsync(entity));
        }

        public virtual async Task<TEntityDto> UpdateAsync(TKey id, TUpdateInput input)
        {
            await CheckPolicyAsync(UpdatePolicyName);
            var entity = await Repository.GetAsync(id);
            ObjectMapper.Map(input, entity);
            return await MapToGetOutputDtoAsync(await Repository.UpdateAsync(entity));
        }

        public virtual async Task DeleteAsync(TKey id)
        {
            await CheckPolicyAsync(DeletePolicyName);
            await Repository.DeleteAsync(id);
        }
    }
}

namespace Volo.Abp.MultiTenancy
{
    public interface IMultiTenant
    {
        Guid? TenantId { get; }
    }

    public interface ICurrentTenant
    {
        Guid? Id { get; }
        IDisposable Change(Guid? id);
    }

    public class CurrentTenant : ICurrentTenant, ISingletonDependency
    {
        /// <summary>
        /// Nothing in this stub's pipeline sets the tenant, so Id stays null unless code calls
        /// Change; ABP resolves the tenant per request when its multi-tenancy middleware runs.
        /// </summary>
        private static readonly AsyncLocal<Guid?> Current = new();

        public Guid? Id => Current.Value;

        public IDisposable Change(Guid? id)
        {
            var parent = Current.Value;
            Current.Value = id;
            return new DisposeAction(() => Current.Value = parent);
        }
    }
}

namespace Volo.Abp.Data
{
    public interface IDataFilter
    {
        IDisposable Disable<TFilter>() where TFilter : class;
        bool IsEnabled<TFilter>() where TFilter : class;
    }

    public class DataFilter : IDataFilter, ISingletonDependency
    {
        private readonly ConcurrentDictionary<Type, AsyncLocal<bool?>> _states = new();

        public IDisposable Disable<TFilter>() where TFilter : class
        {
            var state = _states.GetOrAdd(typeof(TFilter), _ => new AsyncLocal<bool?>());
            var parent = state.Value;
            state.Value = false;
            return new DisposeAction(() => state.Value = parent);
        }

        public bool IsEnabled<TFilter>() where TFilter : class => _states.GetOrAdd(typeof(TFilter), _ => new AsyncLocal<bool?>()).Value ?? true;
    }
}

namespace Volo.Abp.Domain.Entities
{
    public abstract class Entity<TKey>
    {
        public virtual TKey Id { get; protected set; }
    }

    public abstract class AggregateRoot<TKey> : Entity<TKey>
    {
    }

    public class EntityNotFoundException : AbpException
    {
        public EntityNotFoundException(Type entityType, object id)
            : base($"There is no such an entity. Entity type: {entityType.FullName}, id: {id}")
        {
        }
    }
}

namespace Volo.Abp.Domain.Entities.Events.Distributed
{
    public class AbpDistributedEntityEventOptions
    {
        public EntitySelectorList AutoEventSelectors { get; } = new();
        public EtoMappingDictionary EtoMappings { get; } = new();
    }

    public class EntitySelectorList : List<Type>
    {
        public void Add<TEntity>() => Add(typeof(TEntity));
    }

    public class EtoMappingDictionary : Dictionary<Type, Type>
    {
        public void Add<TEntity, TEntityEto>() => this[typeof(TEntity)] = typeof(TEntityEto);
    }

    public record EntityCreatedEto<TEntityEto>(TEntityEto Entity);

    public record EntityUpdatedEto<TEntityEto>(TEntityEto Entity);

    public record EntityDeletedEto<TEntityEto>(TEntityEto Entity);
}

namespace Volo.Abp.Domain.Repositories
{
    public interface IAsyncQueryableExecuter
    {
        Task<List<T>> ToListAsync<T>(IQueryable<T> queryable);
        Task<int> CountAsync<T>(IQueryable<T> queryable);
    }

    public interface IRepository<TEntity, TKey> where TEntity : class
    {
        IAsyncQueryableExecuter AsyncExecuter { get; }
        Task<IQueryable<TEntity>> GetQueryableAsync();
        Task<List<TEntity>> GetListAsync();
        Task<TEntity> GetAsync(TKey id);
        Task<TEntity> InsertAsync(TEntity entity);
        Task<TEntity> UpdateAsync(TEntity entity);
        Task DeleteAsync(TEntity entity);
        Task DeleteAsync(TKey id);
    }
}

namespace Volo.Abp.EntityFrameworkCore
{
    public abstract class AbpDbContext<TDbContext> : DbContext where TDbContext : DbContext
    {
        protected AbpDbContext(DbContextOptions<TDbContext> options) : base(options)
        {
        }

        protected bool IsMultiTenantFilterEnabled => this.GetService<IDataFilter>().IsEnabled<IMultiTenant>();
        protected Guid? CurrentTenantId => this.GetService<ICurrentTenant>().Id;

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            var configure = typeof(AbpDbContext<TDbContext>).GetMethod(nameof(ConfigureMultiTenantFilter), BindingFlags.NonPublic | BindingFlags.Instance)!;
            foreach (var entityType in modelBuilder.Model.GetEntityTypes().Where(t => typeof(IMultiTenant).IsAssignableFrom(t.ClrType)).ToList())
            {
                configure.MakeGenericMethod(entityType.ClrType).Invoke(this, new object[] { modelBuilder });
            }
        }

        private void ConfigureMultiTenantFilter<TEntity>(ModelBuilder modelBuilder) where TEntity : class
        {
            modelBuilder.Entity<TEntity>().HasQueryFilter(e => !IsMultiTenantFilterEnabled || EF.Property<Guid?>(e, nameof(IMultiTenant.TenantId)) == CurrentTenantId);
        }

        /// <summary>
        /// This stub publishes the selected entity events right after this save and awaits their
        /// handlers here, so a handler's exception reaches the caller with the rows already saved.
        /// ABP queues such events in the unit of work and publishes them when it completes.
        /// </summary>
        public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            var options = this.GetService<IOptions<AbpDistributedEntityEventOptions>>().Value;
            var changes = ChangeTracker.Entries()
                .Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted && options.AutoEventSelectors.Contains(e.Entity.GetType()))
                .Select(e => (e.Entity, e.State)).ToList();
            var result = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
            foreach (var (entity, state) in changes)
            {
                if (!options.EtoMappings.TryGetValue(entity.GetType(), out var etoType))
                {
                    continue;
                }
                var eventType = (state == EntityState.Added ? typeof(EntityCreatedEto<>)
                    : state == EntityState.Modified ? typeof(EntityUpdatedEto<>) : typeof(EntityDeletedEto<>)).MakeGenericType(etoType);
                var eto = this.GetService<IMapper>().Map(entity, entity.GetType(), etoType);
                await this.GetService<IDistributedEventBus>().PublishAsync(eventType, Activator.CreateInstance(eventType, eto));
            }
            return result;
        }
    }
}

namespace Volo.Abp.Domain.Repositories.EntityFrameworkCore
{
    public class EfCoreRepository<TDbContext, TEntity, TKey> : IRepository<TEntity, TKey>, IAsyncQueryableExecuter, ITransientDependency
        where TDbContext : DbContext
        where TEntity : class
    {
        public EfCoreRepository(TDbContext dbContext)
        {
            DbContext = dbContext;
        }

        protected TDbContext DbContext { get; }
        protected DbSet<TEntity> DbSet => DbContext.Set<TEntity>();
        public IAsyncQueryableExecuter AsyncExecuter => this;

        public Task<IQueryable<TEntity>> GetQueryableAsync() => Task.FromResult<IQueryable<TEntity>>(DbSet);

        public Task<List<TEntity>> GetListAsync() => DbSet.ToListAsync();

        public virtual async Task<TEntity> GetAsync(TKey id) =>
            await DbSet.FindAsync(id) ?? throw new EntityNotFoundException(typeof(TEntity), id);

        /// <summary>
        /// Inserts, updates and deletes save at once in this stub; ABP's repository saves only with
        /// autoSave or when the unit of work completes.
        /// </summary>
        public virtual async Task<TEntity> InsertAsync(TEntity entity)
        {
            DbSet.Add(entity);
            await DbContext.SaveChangesAsync();
            return entity;
        }

        public virtual async Task<TEntity> UpdateAsync(TEntity entity)
        {
            DbSet.Update(entity);
            await DbContext.SaveChangesAsync();
            return entity;
        }

        public virtual async Task DeleteAsync(TEntity entity)
        {
            DbSet.Remove(entity);
            await DbContext.SaveChangesAsync();
        }

        /// <summary>
        /// A missing id throws EntityNotFoundException in this stub, while ABP's DeleteAsync by id
        /// returns without error when nothing is found.
        /// </summary>
        public async Task DeleteAsync(TKey id) => await DeleteAsync(await GetAsync(id));

        Task<List<T>> IAsyncQueryableExecuter.ToListAsync<T>(IQueryable<T> queryable) => queryable.ToListAsync();

        Task<int> IAsyncQueryableExecuter.CountAsync<T>(IQueryable<T> queryable) => queryable.CountAsync();
    }
}

namespace Volo.Abp.Caching
{
    public interface IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
    {
        Task<TCacheItem> GetAsync(TCacheKey key);
        Task<TCacheItem> GetOrAddAsync(TCacheKey key, Func<Task<TCacheItem>> factory);
        Task SetAsync(TCacheKey key, TCacheItem value);
        Task RemoveAsync(TCacheKey key);
    }

    public class DistributedCache<TCacheItem, TCacheKey> : IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
    {
        /// <summary>
        /// Items stay in this process's memory as the very instances stored, with no serialization
        /// or expiry, so changing a returned item changes the cached one. ABP serializes items into
        /// the configured distributed store.
        /// </summary>
        private readonly ConcurrentDictionary<string, TCacheItem> _items = new();

        /// <summary>
        /// Keys are the key's string alone and are shared by all tenants. ABP prefixes the cache
        /// name and, for items not marked to ignore multi-tenancy, the current tenant id.
        /// </summary>
        public Task<TCacheItem> GetAsync(TCacheKey key) => Task.FromResult(_items.GetValueOrDefault($"{key}"));

        public async Task<TCacheItem> GetOrAddAsync(TCacheKey key, Func<Task<TCacheItem>> factory)
        {
            var item = await GetAsync(key);
            if (item == null && (item = await factory()) != null)
            {
                await SetAsync(key, item);
            }
            return item;
        }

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
    public class JsonStringLocalizerFactory : IStringLocalizerFactory
    {
        private readonly ConcurrentDictionary<Type, IStringLocalizer> _localizers = new();

        public IStringLocalizer Create(Type resourceSource) => _localizers.GetOrAdd(resourceSource, type =>
        {
            // The first embedded JSON under the resource's folder is used whatever the current
            // culture, while ABP chooses texts by the current UI culture.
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

        /// <summary>
        /// Listing all strings throws in this stub, while ABP supports it.
        /// </summary>
        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) => throw new NotSupportedException();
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

    public class PermissionPolicyProvider : IAuthorizationPolicyProvider
    {
        public const string PermissionClaimType = "Permission";

        /// <summary>
        /// In this stub every policy name becomes a requirement for a Permission claim of that
        /// name, which comes from the configured user's Permissions list. ABP checks defined
        /// permissions against stored grants.
        /// </summary>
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
                    cfg.Internal().ForAllMaps((typeMap, map) =>
                    {
                        // Destination properties with a non-public setter are skipped in every map
                        // of this stub, while AutoMapper writes them by default. Mapping therefore
                        // never sets an entity's Id, TenantId, ServerTime or other members with
                        // internal or protected setters.
                        foreach (var property in typeMap.DestinationType.GetProperties().Where(p => p.SetMethod is { IsPublic: false }))
                        {
                            map.ForMember(property.Name, o => o.Ignore());
                        }
                    });
                });
                // This stub validates the whole configuration once any registration asks for it,
                // while ABP validates only the profiles registered with validate set.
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

namespace Volo.Abp.Identity
{
    public class IdentityUser
    {
        public Guid Id { get; set; }
        public string UserName { get; set; }
        public string Name { get; set; }
        public string[] Permissions { get; set; } = Array.Empty<string>();

        public ClaimsPrincipal CreatePrincipal() => new(new ClaimsIdentity(
            Permissions.Select(p => new Claim(PermissionPolicyProvider.PermissionClaimType, p)), "X-User"));
    }

    public interface IIdentityUserRepository
    {
        Task<IdentityUser> FindAsync(Guid id);
        Task<List<IdentityUser>> GetListAsync();
    }

    public class IdentityUserRepository : IIdentityUserRepository, ITransientDependency
    {
        private readonly IConfiguration _configuration;

        public IdentityUserRepository(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public Task<List<IdentityUser>> GetListAsync() =>
            Task.FromResult(_configuration.GetSection("Users").Get<List<IdentityUser>>() ?? new List<IdentityUser>());

        public async Task<IdentityUser> FindAsync(Guid id) => (await GetListAsync()).FirstOrDefault(u => u.Id == id);
    }
}

namespace Volo.Abp.AspNetCore.Mvc
{
    public class AbpAspNetCoreMvcOptions
    {
        public ConventionalControllerSetting ConventionalControllers { get; } = new();
    }

    public class ConventionalControllerSetting : List<Assembly>
    {
        public void Create(Assembly assembly) => Add(assembly);
    }
}

namespace Microsoft.AspNetCore.Builder
{
    public static class AbpConventionalEndpointExtensions
    {
        public static void UseConfiguredEndpoints(this WebApplication app)
        {
            app.Use(async (http, next) =>
            {
                var userName = http.Request.Headers["X-User"].ToString();
                var users = await http.RequestServices.GetRequiredService<IIdentityUserRepository>().GetListAsync();
                // An X-User header naming a configured user signs the request in with that user's
                // permission claims. An unknown or missing name leaves an unauthenticated
                // principal, so a failed policy answers 401.
                Thread.CurrentPrincipal = http.User = users.FirstOrDefault(u => u.UserName == userName)?.CreatePrincipal() ?? new ClaimsPrincipal(new ClaimsIdentity());
                await next(http);
            });
            var types = app.Services.GetRequiredService<IOptions<AbpAspNetCoreMvcOptions>>().Value.ConventionalControllers
                .SelectMany(a => a.GetTypes()).Where(t => typeof(IApplicationService).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract);
            foreach (var type in types)
            {
                var service = type.Name.RemovePostFix("AppService").ToKebabCase();
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                             .Where(m => typeof(Task).IsAssignableFrom(m.ReturnType) && m.GetCustomAttribute<RemoteServiceAttribute>()?.IsEnabled != false))
                {
                    var action = method.Name.RemovePostFix("Async");
                    // Only the Get, Create, Update and Delete prefixes pick the verb in this stub,
                    // and everything else is POST; ABP's conventions also map prefixes such as
                    // Add, Insert, Put, Remove and Patch.
                    var verb = action.StartsWith("Get") ? "GET" : action.StartsWith("Create") ? "POST"
                        : action.StartsWith("Update") ? "PUT" : action.StartsWith("Delete") ? "DELETE" : "POST";
                    var route = $"/api/app/{service}";
                    if (action is "Get" or "Update" or "Delete" || (action is not "GetList" and not "Create" && method.GetParameters().FirstOrDefault()?.Name == "id"))
                    {
                        route += "/{id}";
                    }
                    if (action is not ("Get" or "Update" or "Delete" or "GetList" or "Create"))
                    {
                        route += "/" + (verb == "GET" ? action.RemovePreFix("Get") : action).ToKebabCase();
                    }
                    app.MapMethods(route, new[] { verb }, http => InvokeAsync(http, type, method, verb));
                }
            }
        }

        private static async Task InvokeAsync(HttpContext http, Type type, MethodInfo method, string verb)
        {
            try
            {
                var args = new List<object>();
                foreach (var parameter in method.GetParameters())
                {
                    var parameterType = parameter.ParameterType;
                    if (!TypeDescriptor.GetConverter(parameterType).CanConvertFrom(typeof(string)))
                    {
                        args.Add(verb is "POST" or "PUT"
                            ? await JsonSerializer.DeserializeAsync(http.Request.Body, parameterType, JsonSerializerOptions.Web)
                            : FromQuery(parameterType, http.Request.Query));
                        continue;
                    }
                    var raw = http.Request.RouteValues.TryGetValue(parameter.Name!, out var value) ? value?.ToString() : http.Request.Query[parameter.Name!].FirstOrDefault();
                    args.Add(raw == null ? (parameterType.IsValueType ? Activator.CreateInstance(parameterType) : null) : Convert(raw, parameterType));
                }
                var task = (Task)method.Invoke(http.RequestServices.GetRequiredService(type), args.ToArray())!;
                await task;
                if (method.ReturnType.IsGenericType)
                {
                    await http.Response.WriteAsJsonAsync(task.GetType().GetProperty("Result")!.GetValue(task), method.ReturnType.GetGenericArguments()[0]);
                }
                else
                {
                    http.Response.StatusCode = StatusCodes.Status204NoContent;
                }
            }
            catch (Exception exception)
            {
                http.Response.StatusCode = exception switch
                {
                    UserFriendlyException => StatusCodes.Status403Forbidden,
                    AbpAuthorizationException => http.User.Identity?.IsAuthenticated == true ? StatusCodes.Status403Forbidden : StatusCodes.Status401Unauthorized,
                    EntityNotFoundException => StatusCodes.Status404NotFound,
                    _ => StatusCodes.Status500InternalServerError
                };
                var message = http.Response.StatusCode == 500 ? "An internal error occurred during your request!" : exception.Message;
                await http.Response.WriteAsJsonAsync(new { error = new { message } });
            }
        }

        private static object Convert(string raw, Type type) => TypeDescriptor.GetConverter(type).ConvertFromInvariantString(raw);

        private static object FromQuery(Type type, IQueryCollection query)
        {
            var input = Activator.CreateInstance(type)!;
            foreach (var property in type.GetProperties().Where(p => p.CanWrite && query.ContainsKey(p.Name)))
            {
                property.SetValue(input, Convert(query[property.Name].ToString(), property.PropertyType));
            }
            return input;
        }
    }
}
