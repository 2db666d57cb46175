// Stand-in for ABP's Volo.Abp.Ddd.Application: application services, CRUD bases and their DTOs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Caching;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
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
        public int MaxResultCount { get; set; } = 10;
        public string Sorting { get; set; }
    }

    public class PagedResultDto<T>
    {
        public PagedResultDto(long totalCount, IReadOnlyList<T> items)
        {
            TotalCount = totalCount;
            Items = items;
        }

        public long TotalCount { get; set; }
        public IReadOnlyList<T> Items { get; set; }
    }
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
