// Stand-in for ABP (Volo.Abp): unit of work, repositories and AbpDbContext over EF Core.
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Newtonsoft.Json;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Entities.Events;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.EventBus.Local;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Users;

namespace Volo.Abp.Uow
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Interface)]
    public class UnitOfWorkAttribute : Attribute
    {
    }

    public interface IUnitOfWork : IDisposable
    {
        Task SaveChangesAsync(CancellationToken cancellationToken = default);
        Task CompleteAsync(CancellationToken cancellationToken = default);
    }

    public interface IUnitOfWorkManager
    {
        IUnitOfWork Current { get; }
        IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false);
    }

    public class UnitOfWork : IUnitOfWork, IScopedDependency
    {
        private readonly IServiceProvider _serviceProvider;

        public UnitOfWork(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public async Task SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            foreach (var dbContext in _serviceProvider.GetServices<IEfCoreDbContext>())
            {
                await dbContext.SaveChangesAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Completion here is only a save, while ABP's CompleteAsync also commits the transactions
        /// of the unit of work.
        /// </summary>
        public Task CompleteAsync(CancellationToken cancellationToken = default) => SaveChangesAsync(cancellationToken);

        /// <summary>
        /// Disposing does nothing in this stub, whereas ABP's unit of work releases its database
        /// transactions and connections on dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class UnitOfWorkManager : IUnitOfWorkManager, IScopedDependency
    {
        public IUnitOfWork Current { get; }

        public UnitOfWorkManager(UnitOfWork current)
        {
            Current = current;
        }

        /// <summary>
        /// Both arguments are ignored and the same scoped unit of work comes back, unlike ABP,
        /// which starts a new unit of work or joins the outer one and honours requiresNew and
        /// isTransactional.
        /// </summary>
        public IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false) => Current;
    }
}

namespace Volo.Abp.Linq
{
    public interface IAsyncQueryableExecuter
    {
        Task<List<T>> ToListAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
    }

    public class EfCoreAsyncQueryableExecuter : IAsyncQueryableExecuter, ISingletonDependency
    {
        public Task<List<T>> ToListAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default)
        {
            return EntityFrameworkQueryableExtensions.ToListAsync(queryable, cancellationToken);
        }
    }
}

namespace Volo.Abp.Domain.Repositories
{
    public interface IRepository
    {
    }

    public interface IRepository<TEntity> : IRepository where TEntity : class, IEntity
    {
        Task<IQueryable<TEntity>> GetQueryableAsync();
        Task<TEntity> FindAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);
        Task<TEntity> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);
        Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);
        Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default);
        Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);
        Task DeleteAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);
    }

    public interface IRepository<TEntity, TKey> : IRepository<TEntity> where TEntity : class, IEntity<TKey>
    {
        Task<TEntity> FindAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default);
        Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default);
        Task DeleteAsync(TKey id, bool autoSave = false, CancellationToken cancellationToken = default);
        Task EnsurePropertyLoadedAsync<TProperty>(TEntity entity, Expression<Func<TEntity, TProperty>> propertyExpression) where TProperty : class;
        Task EnsureCollectionLoadedAsync<TProperty>(TEntity entity, Expression<Func<TEntity, IEnumerable<TProperty>>> propertyExpression) where TProperty : class;
    }

    public static class RepositoryExtensions
    {
        public static Task EnsurePropertyLoadedAsync<TEntity, TKey, TProperty>(this IRepository<TEntity, TKey> repository, TEntity entity,
            Expression<Func<TEntity, TProperty>> propertyExpression) where TEntity : class, IEntity<TKey> where TProperty : class
        {
            return repository.EnsurePropertyLoadedAsync(entity, propertyExpression);
        }
    }
}

namespace Volo.Abp.EntityFrameworkCore
{
    public interface IEfCoreDbContext
    {
        DbSet<TEntity> Set<TEntity>() where TEntity : class;
        EntityEntry<TEntity> Entry<TEntity>(TEntity entity) where TEntity : class;
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    }

    public interface IDbContextProvider<TDbContext>
    {
        Task<TDbContext> GetDbContextAsync();
    }

    public class DbContextProvider<TDbContext> : IDbContextProvider<TDbContext>
    {
        private readonly IServiceProvider _serviceProvider;

        public DbContextProvider(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// The context comes straight from the service provider, so it works without any unit of
        /// work, whereas ABP's provider takes it from the current unit of work and throws when none
        /// is active.
        /// </summary>
        public Task<TDbContext> GetDbContextAsync() => Task.FromResult(_serviceProvider.GetRequiredService<TDbContext>());
    }

    public abstract class AbpDbContext<TDbContext> : DbContext, IEfCoreDbContext where TDbContext : DbContext
    {
        private IServiceProvider ServiceProvider => this.GetService<IDbContextOptions>().FindExtension<CoreOptionsExtension>()?.ApplicationServiceProvider;
        protected Guid? CurrentTenantId => ServiceProvider?.GetService<ICurrentTenant>()?.Id;
        protected bool IsMultiTenantFilterEnabled => ServiceProvider?.GetService<IDataFilter>()?.IsEnabled<IMultiTenant>() ?? false;

        protected AbpDbContext(DbContextOptions<TDbContext> options) : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            // Only the JSON conversion for extra properties and the tenant query filter are set up
            // below, while ABP's AbpDbContext also adds the soft-delete filter and its other
            // base-property configuration.
            foreach (var entityType in modelBuilder.Model.GetEntityTypes().Where(t => t.BaseType == null).ToList())
            {
                typeof(AbpDbContext<TDbContext>).GetMethod(nameof(ConfigureBaseProperties), BindingFlags.Instance | BindingFlags.NonPublic)!
                    .MakeGenericMethod(entityType.ClrType).Invoke(this, new object[] { modelBuilder });
            }
        }

        private void ConfigureBaseProperties<TEntity>(ModelBuilder modelBuilder) where TEntity : class
        {
            if (typeof(IHasExtraProperties).IsAssignableFrom(typeof(TEntity)))
            {
                modelBuilder.Entity<TEntity>().Property<ExtraPropertyDictionary>(nameof(IHasExtraProperties.ExtraProperties)).HasConversion(
                    v => JsonConvert.SerializeObject(v),
                    v => JsonConvert.DeserializeObject<ExtraPropertyDictionary>(v) ?? new ExtraPropertyDictionary(),
                    new ValueComparer<ExtraPropertyDictionary>((a, b) => JsonConvert.SerializeObject(a) == JsonConvert.SerializeObject(b),
                        v => JsonConvert.SerializeObject(v).GetHashCode(), v => JsonConvert.DeserializeObject<ExtraPropertyDictionary>(JsonConvert.SerializeObject(v))));
            }

            if (typeof(IMultiTenant).IsAssignableFrom(typeof(TEntity)))
            {
                modelBuilder.Entity<TEntity>().HasQueryFilter(e => !IsMultiTenantFilterEnabled || EF.Property<Guid?>(e, nameof(IMultiTenant.TenantId)) == CurrentTenantId);
            }
        }

        public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            var currentUser = ServiceProvider?.GetService<ICurrentUser>();
            var created = new List<object>();
            // Only creation time and creator are filled in here, with the time from DateTime.Now
            // rather than ABP's IClock, while ABP also sets modification and deletion audit
            // properties and turns deletes of soft-delete entities into updates.
            foreach (var entry in ChangeTracker.Entries().Where(e => e.State == EntityState.Added).ToList())
            {
                created.Add(entry.Entity);
                if (entry.Entity is IHasCreationTime hasCreationTime && hasCreationTime.CreationTime == default)
                {
                    hasCreationTime.CreationTime = DateTime.Now;
                }

                if (entry.Entity is IMayHaveCreator mayHaveCreator && mayHaveCreator.CreatorId == null)
                {
                    mayHaveCreator.CreatorId = currentUser?.Id;
                }
            }

            var localEvents = new List<object>();
            foreach (var entry in ChangeTracker.Entries<IGeneratesDomainEvents>().ToList())
            {
                localEvents.AddRange(entry.Entity.GetLocalEvents());
                entry.Entity.ClearLocalEvents();
            }

            var result = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
            // Only EntityCreatedEventData is published, and only when an ILocalEventBus resolves,
            // whereas ABP also publishes events for updated and deleted entities.
            var eventBus = ServiceProvider?.GetService<ILocalEventBus>();
            if (eventBus != null)
            {
                foreach (var entity in created)
                {
                    await eventBus.PublishAsync(Activator.CreateInstance(typeof(EntityCreatedEventData<>).MakeGenericType(entity.GetType()), entity));
                }

                foreach (var localEvent in localEvents)
                {
                    await eventBus.PublishAsync(localEvent);
                }
            }

            return result;
        }
    }

    public static class AbpDbContextServiceCollectionExtensions
    {
        public static IServiceCollection AddAbpDbContext<TDbContext>(this IServiceCollection services, Action<IServiceProvider, DbContextOptionsBuilder> optionsAction)
            where TDbContext : DbContext, IEfCoreDbContext
        {
            services.AddDbContext<TDbContext>(optionsAction);
            services.AddScoped<IEfCoreDbContext>(sp => sp.GetRequiredService<TDbContext>());
            // A repository is registered for the entity of every DbSet property, whereas ABP
            // registers default repositories only when AddDefaultRepositories is called on its
            // options.
            foreach (var property in typeof(TDbContext).GetProperties().Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)))
            {
                var entityType = property.PropertyType.GetGenericArguments()[0];
                var keyInterface = entityType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEntity<>));
                services.TryAddTransient(typeof(IRepository<>).MakeGenericType(entityType), typeof(EfCoreRepository<,>).MakeGenericType(typeof(TDbContext), entityType));
                if (keyInterface != null)
                {
                    var keyType = keyInterface.GetGenericArguments()[0];
                    services.TryAddTransient(typeof(IRepository<,>).MakeGenericType(entityType, keyType),
                        typeof(EfCoreRepository<,,>).MakeGenericType(typeof(TDbContext), entityType, keyType));
                }
            }

            return services;
        }
    }
}

namespace Volo.Abp.Domain.Repositories.EntityFrameworkCore
{
    public class EfCoreRepository<TDbContext, TEntity> : IRepository<TEntity> where TDbContext : IEfCoreDbContext where TEntity : class, IEntity
    {
        private readonly IDbContextProvider<TDbContext> _dbContextProvider;

        public EfCoreRepository(IDbContextProvider<TDbContext> dbContextProvider)
        {
            _dbContextProvider = dbContextProvider;
        }

        protected Task<TDbContext> GetDbContextAsync() => _dbContextProvider.GetDbContextAsync();

        protected async Task<DbSet<TEntity>> GetDbSetAsync() => (await GetDbContextAsync()).Set<TEntity>();

        public virtual async Task<IQueryable<TEntity>> GetQueryableAsync() => await GetDbSetAsync();

        /// <summary>
        /// The plain set comes back, while ABP applies the default includes configured for the
        /// entity, so includeDetails changes nothing in this stub.
        /// </summary>
        public virtual async Task<IQueryable<TEntity>> WithDetailsAsync() => await GetQueryableAsync();

        public virtual async Task<TEntity> FindAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default)
        {
            return await (await GetQueryableAsync()).Where(predicate).SingleOrDefaultAsync(cancellationToken);
        }

        public virtual async Task<TEntity> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default)
        {
            return await (await GetQueryableAsync()).FirstOrDefaultAsync(predicate, cancellationToken);
        }

        public virtual async Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync();
            await dbContext.Set<TEntity>().AddAsync(entity, cancellationToken);
            await SaveIfAsync(dbContext, autoSave, cancellationToken);
            return entity;
        }

        public virtual async Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync();
            await dbContext.Set<TEntity>().AddRangeAsync(entities, cancellationToken);
            await SaveIfAsync(dbContext, autoSave, cancellationToken);
        }

        public virtual async Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync();
            if (dbContext.Entry(entity).State == EntityState.Detached)
            {
                dbContext.Set<TEntity>().Update(entity);
            }

            await SaveIfAsync(dbContext, autoSave, cancellationToken);
            return entity;
        }

        public virtual async Task DeleteAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync();
            // Always a hard remove, while ABP's context turns it into a soft delete for
            // ISoftDelete entities.
            dbContext.Set<TEntity>().Remove(entity);
            await SaveIfAsync(dbContext, autoSave, cancellationToken);
        }

        private static async Task SaveIfAsync(TDbContext dbContext, bool autoSave, CancellationToken cancellationToken)
        {
            if (autoSave)
            {
                await dbContext.SaveChangesAsync(cancellationToken);
            }
        }
    }

    public class EfCoreRepository<TDbContext, TEntity, TKey> : EfCoreRepository<TDbContext, TEntity>, IRepository<TEntity, TKey>
        where TDbContext : IEfCoreDbContext where TEntity : class, IEntity<TKey>
    {
        public EfCoreRepository(IDbContextProvider<TDbContext> dbContextProvider) : base(dbContextProvider)
        {
        }

        public virtual async Task<TEntity> FindAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
        {
            return await (includeDetails ? await WithDetailsAsync() : await GetQueryableAsync()).FirstOrDefaultAsync(e => e.Id.Equals(id), cancellationToken);
        }

        public virtual async Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
        {
            return await FindAsync(id, includeDetails, cancellationToken) ?? throw new EntityNotFoundException(typeof(TEntity), id);
        }

        public virtual async Task DeleteAsync(TKey id, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var entity = await FindAsync(id, cancellationToken: cancellationToken);
            if (entity != null)
            {
                await DeleteAsync(entity, autoSave, cancellationToken);
            }
        }

        public async Task EnsurePropertyLoadedAsync<TProperty>(TEntity entity, Expression<Func<TEntity, TProperty>> propertyExpression) where TProperty : class
        {
            await (await GetDbContextAsync()).Entry(entity).Reference(propertyExpression).LoadAsync();
        }

        public async Task EnsureCollectionLoadedAsync<TProperty>(TEntity entity, Expression<Func<TEntity, IEnumerable<TProperty>>> propertyExpression) where TProperty : class
        {
            await (await GetDbContextAsync()).Entry(entity).Collection(propertyExpression).LoadAsync();
        }
    }
}
