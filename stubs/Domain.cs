// Stand-in for ABP's Volo.Abp.Ddd.Domain, Volo.Abp.MultiTenancy, Volo.Abp.Data and Volo.Abp.EntityFrameworkCore.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Options;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Events.Distributed;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;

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
    // Filters multi-tenant entities by the current tenant and publishes the distributed entity events after a save.
    public abstract class AbpDbContext<TDbContext> : DbContext where TDbContext : DbContext
    {
        protected AbpDbContext(DbContextOptions<TDbContext> options) : base(options)
        {
        }

        protected bool IsMultiTenantFilterEnabled => this.GetService<IDataFilter>().IsEnabled<IMultiTenant>();
        protected Guid? CurrentTenantId => this.GetService<ICurrentTenant>().Id;

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            var configure = typeof(AbpDbContext<TDbContext>).GetMethod(nameof(ConfigureMultiTenantFilter), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
            foreach (var entityType in modelBuilder.Model.GetEntityTypes().Where(t => typeof(IMultiTenant).IsAssignableFrom(t.ClrType)).ToList())
            {
                configure.MakeGenericMethod(entityType.ClrType).Invoke(this, new object[] { modelBuilder });
            }
        }

        private void ConfigureMultiTenantFilter<TEntity>(ModelBuilder modelBuilder) where TEntity : class
        {
            modelBuilder.Entity<TEntity>().HasQueryFilter(e => !IsMultiTenantFilterEnabled || EF.Property<Guid?>(e, nameof(IMultiTenant.TenantId)) == CurrentTenantId);
        }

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
    // A repository that saves at once, as ABP's does outside a unit of work.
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

        public async Task DeleteAsync(TKey id) => await DeleteAsync(await GetAsync(id));

        Task<List<T>> IAsyncQueryableExecuter.ToListAsync<T>(IQueryable<T> queryable) => queryable.ToListAsync();

        Task<int> IAsyncQueryableExecuter.CountAsync<T>(IQueryable<T> queryable) => queryable.CountAsync();
    }
}
