// Stand-in for ABP (Volo.Abp): application services, DTO bases and the DDD application module.
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Guids;
using Volo.Abp.Linq;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Timing;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp.Application
{
    public class AbpDddApplicationModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddHttpContextAccessor();
            context.Services.AddMemoryCache();
            context.Services.AddSingleton(typeof(IDistributedCache<>), typeof(DistributedCache<>));
            context.Services.AddScoped(typeof(IDbContextProvider<>), typeof(DbContextProvider<>));
            context.Services.AddHostedService<BackgroundJobWorker>();
        }
    }
}

namespace Volo.Abp.Application.Services
{
    public interface IApplicationService
    {
    }

    public abstract class ApplicationService : IApplicationService
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; }
        protected Type ObjectMapperContext { get; set; }
        protected Type LocalizationResource { get; set; }
        protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetRequiredService<IGuidGenerator>();
        protected IClock Clock => LazyServiceProvider.LazyGetRequiredService<IClock>();
        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();
        protected ICurrentUser CurrentUser => LazyServiceProvider.LazyGetRequiredService<ICurrentUser>();
        protected IObjectMapper ObjectMapper => LazyServiceProvider.LazyGetRequiredService<IObjectMapper>();
        protected IUnitOfWorkManager UnitOfWorkManager => LazyServiceProvider.LazyGetRequiredService<IUnitOfWorkManager>();
        protected IUnitOfWork CurrentUnitOfWork => UnitOfWorkManager.Current;
        protected IAsyncQueryableExecuter AsyncExecuter => LazyServiceProvider.LazyGetRequiredService<IAsyncQueryableExecuter>();
        protected ILogger Logger => LazyServiceProvider.LazyGetRequiredService<ILoggerFactory>().CreateLogger(GetType().FullName);
    }
}

namespace Volo.Abp.Application.Dtos
{
    public class EntityDto<TKey>
    {
        public TKey Id { get; set; }
    }

    public class CreationAuditedEntityDto<TKey> : EntityDto<TKey>
    {
        public DateTime CreationTime { get; set; }
        public Guid? CreatorId { get; set; }
    }

    public class ListResultDto<T>
    {
        private IReadOnlyList<T> _items;

        public IReadOnlyList<T> Items
        {
            get => _items ??= new List<T>();
            set => _items = value;
        }

        public ListResultDto()
        {
        }

        public ListResultDto(IReadOnlyList<T> items)
        {
            Items = items;
        }
    }

    public class PagedResultDto<T> : ListResultDto<T>
    {
        public long TotalCount { get; set; }

        public PagedResultDto()
        {
        }

        public PagedResultDto(long totalCount, IReadOnlyList<T> items) : base(items)
        {
            TotalCount = totalCount;
        }
    }

    public class LimitedResultRequestDto
    {
        /// <summary>
        /// Defaults to 10 as in ABP, but unlike ABP this stub has no range attribute or upper-limit
        /// validation on MaxResultCount, so nothing rejects zero, negative or very large values.
        /// </summary>
        public int MaxResultCount { get; set; } = 10;
    }

    public class PagedResultRequestDto : LimitedResultRequestDto
    {
        /// <summary>
        /// ABP marks SkipCount with a range that rejects negative values; this stub has no such
        /// check.
        /// </summary>
        public int SkipCount { get; set; }
    }

    public class PagedAndSortedResultRequestDto : PagedResultRequestDto
    {
        public string Sorting { get; set; }
    }
}
