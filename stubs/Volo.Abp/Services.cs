// Stand-in for ABP (Volo.Abp): event buses, background jobs and workers, cache, settings, object mapping.
using System.Collections.Concurrent;
using AutoMapper;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Threading;
using Volo.Abp.Uow;

namespace Volo.Abp.EventBus
{
    public interface ILocalEventHandler<in TEvent>
    {
        Task HandleEventAsync(TEvent eventData);
    }
}

namespace Volo.Abp.EventBus.Local
{
    public interface ILocalEventBus
    {
        Task PublishAsync(object eventData);
    }

    public class LocalEventBus : ILocalEventBus, ITransientDependency
    {
        private readonly IServiceProvider _serviceProvider;

        public LocalEventBus(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// This stub runs handlers at once, one by one, and only those registered for the exact
        /// runtime type. ABP by default waits for the unit of work to complete and also calls
        /// handlers for base event types.
        /// </summary>
        public async Task PublishAsync(object eventData)
        {
            var handlerType = typeof(ILocalEventHandler<>).MakeGenericType(eventData.GetType());
            foreach (var handler in _serviceProvider.GetServices(handlerType))
            {
                await (Task)handlerType.GetMethod("HandleEventAsync")!.Invoke(handler, new[] { eventData })!;
            }
        }
    }
}

namespace Volo.Abp.EventBus.Distributed
{
    public interface IDistributedEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true) where TEvent : class;
    }

    public class DistributedEventBus : IDistributedEventBus, ISingletonDependency
    {
        private readonly ILogger<DistributedEventBus> _logger;

        public DistributedEventBus(ILogger<DistributedEventBus> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// No handler is called and both flags are ignored; the event is only logged as JSON.
        /// </summary>
        public Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true) where TEvent : class
        {
            _logger.LogInformation("Distributed event published: {EventName} {EventData}", typeof(TEvent).FullName, JsonConvert.SerializeObject(eventData));
            return Task.CompletedTask;
        }
    }
}

namespace Volo.Abp.BackgroundJobs
{
    public enum BackgroundJobPriority
    {
        Low = 5,
        BelowNormal = 10,
        Normal = 15,
        AboveNormal = 20,
        High = 25
    }

    public interface IAsyncBackgroundJob<in TArgs>
    {
        Task ExecuteAsync(TArgs args);
    }

    public abstract class AsyncBackgroundJob<TArgs> : IAsyncBackgroundJob<TArgs>
    {
        public ILogger<AsyncBackgroundJob<TArgs>> Logger { get; set; } = NullLogger<AsyncBackgroundJob<TArgs>>.Instance;

        public abstract Task ExecuteAsync(TArgs args);
    }

    public interface IBackgroundJobManager
    {
        Task<string> EnqueueAsync<TArgs>(TArgs args, BackgroundJobPriority priority = BackgroundJobPriority.Normal, TimeSpan? delay = null);
    }

    public class BackgroundJobManager : IBackgroundJobManager, ISingletonDependency
    {
        private readonly List<(Guid Id, DateTime RunAt, Type ArgsType, object Args)> _queue = new();

        /// <summary>
        /// This stub ignores priority, so TakeDue hands out jobs by run time alone, while ABP takes
        /// higher priorities first.
        /// </summary>
        public Task<string> EnqueueAsync<TArgs>(TArgs args, BackgroundJobPriority priority = BackgroundJobPriority.Normal, TimeSpan? delay = null)
        {
            var id = Guid.NewGuid();
            lock (_queue)
            {
                _queue.Add((id, DateTime.Now + (delay ?? TimeSpan.Zero), typeof(TArgs), args));
            }

            return Task.FromResult(id.ToString());
        }

        internal (Type ArgsType, object Args)? TakeDue()
        {
            lock (_queue)
            {
                var due = _queue.Where(x => x.RunAt <= DateTime.Now).OrderBy(x => x.RunAt).FirstOrDefault();
                if (due.Id == Guid.Empty)
                {
                    return null;
                }

                _queue.Remove(due);
                return (due.ArgsType, due.Args);
            }
        }
    }

    public class BackgroundJobWorker : BackgroundService
    {
        private readonly BackgroundJobManager _jobManager;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger<BackgroundJobWorker> _logger;

        public BackgroundJobWorker(BackgroundJobManager jobManager, IServiceScopeFactory scopeFactory, ILogger<BackgroundJobWorker> logger)
        {
            _jobManager = jobManager;
            _scopeFactory = scopeFactory;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                var job = _jobManager.TakeDue();
                if (job == null)
                {
                    await Task.Delay(50, stoppingToken);
                    continue;
                }

                try
                {
                    using var scope = _scopeFactory.CreateScope();
                    var jobType = typeof(IAsyncBackgroundJob<>).MakeGenericType(job.Value.ArgsType);
                    var instance = scope.ServiceProvider.GetRequiredService(jobType);
                    await (Task)jobType.GetMethod("ExecuteAsync")!.Invoke(instance, new[] { job.Value.Args })!;
                    await scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>().Current.CompleteAsync(stoppingToken);
                    _logger.LogInformation("Background job done: {ArgsType}", job.Value.ArgsType.Name);
                }
                catch (Exception ex)
                {
                    // This stub logs a failed job and drops it, while ABP keeps the job and
                    // retries it later.
                    _logger.LogError(ex, "Background job failed: {ArgsType}", job.Value.ArgsType.Name);
                }
            }
        }
    }
}

namespace Volo.Abp.Threading
{
    public class AbpAsyncTimer : ITransientDependency
    {
        public int Period { get; set; }
        public bool RunOnStart { get; set; }
    }
}

namespace Volo.Abp.BackgroundWorkers
{
    public class PeriodicBackgroundWorkerContext
    {
    }

    public abstract class AsyncPeriodicBackgroundWorkerBase
    {
        /// <summary>
        /// This stub ignores both arguments and runs no timer, so it never calls DoWorkAsync; ABP
        /// calls it every timer period.
        /// </summary>
        protected AsyncPeriodicBackgroundWorkerBase(AbpAsyncTimer timer, IServiceScopeFactory serviceScopeFactory)
        {
        }

        protected abstract Task DoWorkAsync(PeriodicBackgroundWorkerContext workerContext);
    }
}

namespace Volo.Abp.Caching
{
    public interface IDistributedCache<TCacheItem> where TCacheItem : class
    {
        Task<TCacheItem> GetOrAddAsync(string key, Func<Task<TCacheItem>> factory, Func<DistributedCacheEntryOptions> optionsFactory = null);
    }

    public class DistributedCache<TCacheItem> : IDistributedCache<TCacheItem> where TCacheItem : class
    {
        private readonly IMemoryCache _memoryCache;

        public DistributedCache(IMemoryCache memoryCache)
        {
            _memoryCache = memoryCache;
        }

        /// <summary>
        /// This stub keeps entries in process memory and stores the item itself, not a serialized
        /// copy, so all callers share one instance; ABP serializes items into the distributed
        /// cache.
        /// </summary>
        public async Task<TCacheItem> GetOrAddAsync(string key, Func<Task<TCacheItem>> factory, Func<DistributedCacheEntryOptions> optionsFactory = null)
        {
            var cacheKey = typeof(TCacheItem).FullName + ":" + key;
            if (_memoryCache.TryGetValue(cacheKey, out TCacheItem item))
            {
                return item;
            }

            item = await factory();
            var options = optionsFactory?.Invoke();
            _memoryCache.Set(cacheKey, item, new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = options?.AbsoluteExpirationRelativeToNow,
                SlidingExpiration = options?.SlidingExpiration
            });
            return item;
        }
    }
}

namespace Volo.Abp.SettingManagement
{
    public interface ISettingManager
    {
        Task<string> GetOrNullForTenantAsync(string name, Guid tenantId, bool fallback = true);
        Task SetForCurrentTenantAsync(string name, string value, bool forceToSet = false);
    }

    public class SettingManager : ISettingManager, ISingletonDependency
    {
        private readonly ConcurrentDictionary<(Guid?, string), string> _values = new();
        private readonly ICurrentTenant _currentTenant;

        public SettingManager(ICurrentTenant currentTenant)
        {
            _currentTenant = currentTenant;
        }

        /// <summary>
        /// This stub ignores fallback, so a tenant without its own value gets null; ABP falls back
        /// to global and default values.
        /// </summary>
        public Task<string> GetOrNullForTenantAsync(string name, Guid tenantId, bool fallback = true)
        {
            return Task.FromResult(_values.TryGetValue((tenantId, name), out var value) ? value : null);
        }

        public Task SetForCurrentTenantAsync(string name, string value, bool forceToSet = false)
        {
            _values[(_currentTenant.Id, name)] = value;
            return Task.CompletedTask;
        }
    }
}

namespace Volo.Abp.ObjectMapping
{
    public interface IObjectMapper
    {
        TDestination Map<TSource, TDestination>(TSource source);
    }
}

namespace Volo.Abp.AutoMapper
{
    public class AbpAutoMapperModule : AbpModule
    {
    }

    public class AbpAutoMapperOptions
    {
        internal List<(System.Reflection.Assembly Assembly, bool Validate)> Assemblies { get; } = new();

        public void AddMaps<TModule>(bool validate = false)
        {
            Assemblies.Add((typeof(TModule).Assembly, validate));
        }
    }

    public class AutoMapperObjectMapper : IObjectMapper
    {
        private readonly IMapper _mapper;

        public AutoMapperObjectMapper(IOptions<AbpAutoMapperOptions> options)
        {
            var profiles = options.Value.Assemblies.SelectMany(a => a.Assembly.GetTypes()
                .Where(t => typeof(Profile).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (Profile: (Profile)Activator.CreateInstance(t), a.Validate))).ToList();
            var configuration = new MapperConfiguration(cfg =>
            {
                foreach (var profile in profiles)
                {
                    cfg.AddProfile(profile.Profile);
                }
            });
            foreach (var profile in profiles.Where(p => p.Validate))
            {
                global::AutoMapper.Internal.InternalApi.Internal(configuration).AssertConfigurationIsValid(profile.Profile.ProfileName);
            }

            _mapper = configuration.CreateMapper();
        }

        public TDestination Map<TSource, TDestination>(TSource source)
        {
            return source == null ? default : _mapper.Map<TSource, TDestination>(source);
        }
    }

    public static class AbpAutoMapperExtensions
    {
        public static IServiceCollection AddAutoMapperObjectMapper<TContext>(this IServiceCollection services)
        {
            // This stub ignores TContext and registers one shared mapper, while ABP registers a
            // mapper for that context.
            services.AddSingleton<IObjectMapper, AutoMapperObjectMapper>();
            return services;
        }

        public static IMappingExpression<TSource, TDestination> Ignore<TSource, TDestination, TMember>(
            this IMappingExpression<TSource, TDestination> mappingExpression, System.Linq.Expressions.Expression<Func<TDestination, TMember>> destinationMember)
        {
            return mappingExpression.ForMember(destinationMember, options => options.Ignore());
        }
    }
}
