// Stand-in for ABP (Volo.Abp): entities, extra properties, data filters, multi-tenancy, current user, clock, guids.
using System.Collections.Concurrent;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Domain.Entities
{
    public interface IEntity
    {
    }

    public interface IEntity<TKey> : IEntity
    {
        TKey Id { get; }
    }

    public abstract class Entity : IEntity
    {
    }

    public abstract class Entity<TKey> : Entity, IEntity<TKey>
    {
        public virtual TKey Id { get; protected set; }

        protected Entity()
        {
        }

        protected Entity(TKey id)
        {
            Id = id;
        }
    }

    public interface IGeneratesDomainEvents
    {
        IEnumerable<object> GetLocalEvents();
        void ClearLocalEvents();
    }

    /// <summary>
    /// Only local events are kept here, while ABP's aggregate root also carries distributed events
    /// and a ConcurrencyStamp.
    /// </summary>
    public abstract class AggregateRoot<TKey> : Entity<TKey>, Data.IHasExtraProperties, IGeneratesDomainEvents
    {
        private readonly List<object> _localEvents = new();

        public virtual Data.ExtraPropertyDictionary ExtraProperties { get; protected set; } = new();

        protected AggregateRoot()
        {
        }

        protected AggregateRoot(TKey id) : base(id)
        {
        }

        protected virtual void AddLocalEvent(object eventData) => _localEvents.Add(eventData);

        public IEnumerable<object> GetLocalEvents() => _localEvents.ToList();

        public void ClearLocalEvents() => _localEvents.Clear();
    }

    public class EntityNotFoundException : AbpException
    {
        public EntityNotFoundException(Type entityType, object id)
            : base($"There is no such an entity. Entity type: {entityType.FullName}, id: {id}")
        {
        }
    }
}

namespace Volo.Abp.Domain.Entities.Auditing
{
    public interface IHasCreationTime
    {
        DateTime CreationTime { get; set; }
    }

    public interface IMayHaveCreator
    {
        Guid? CreatorId { get; set; }
    }

    public abstract class CreationAuditedAggregateRoot<TKey> : AggregateRoot<TKey>, IHasCreationTime, IMayHaveCreator
    {
        public virtual DateTime CreationTime { get; set; }
        public virtual Guid? CreatorId { get; set; }

        protected CreationAuditedAggregateRoot()
        {
        }

        protected CreationAuditedAggregateRoot(TKey id) : base(id)
        {
        }
    }
}

namespace Volo.Abp.Domain.Entities.Events
{
    public class EntityCreatedEventData<TEntity>
    {
        public TEntity Entity { get; }

        public EntityCreatedEventData(TEntity entity)
        {
            Entity = entity;
        }
    }
}

namespace Volo.Abp.Data
{
    public class ExtraPropertyDictionary : Dictionary<string, object>
    {
    }

    public interface IHasExtraProperties
    {
        ExtraPropertyDictionary ExtraProperties { get; }
    }

    public static class HasExtraPropertiesExtensions
    {
        public static TSource SetProperty<TSource>(this TSource source, string name, object value) where TSource : IHasExtraProperties
        {
            source.ExtraProperties[name] = value;
            return source;
        }

        public static object GetProperty(this IHasExtraProperties source, string name)
        {
            return source.ExtraProperties.TryGetValue(name, out var value) ? value : null;
        }
    }

    public interface IDataFilter
    {
        IDisposable Disable<TFilter>() where TFilter : class;
        bool IsEnabled<TFilter>() where TFilter : class;
    }

    public class DataFilter : IDataFilter, ISingletonDependency
    {
        private readonly ConcurrentDictionary<Type, AsyncLocal<bool?>> _disabled = new();

        public IDisposable Disable<TFilter>() where TFilter : class
        {
            var state = _disabled.GetOrAdd(typeof(TFilter), _ => new AsyncLocal<bool?>());
            var previous = state.Value;
            state.Value = true;
            return new DisposeAction(() => state.Value = previous);
        }

        public bool IsEnabled<TFilter>() where TFilter : class
        {
            return !(_disabled.TryGetValue(typeof(TFilter), out var state) && state.Value == true);
        }
    }
}

namespace Volo.Abp
{
    public class DisposeAction : IDisposable
    {
        private readonly Action _action;

        public DisposeAction(Action action)
        {
            _action = action;
        }

        public void Dispose() => _action();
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
        IDisposable Change(Guid? id, string name = null);
    }

    public class CurrentTenant : ICurrentTenant, ISingletonDependency
    {
        private readonly AsyncLocal<Guid?> _id = new();

        public Guid? Id => _id.Value;

        /// <summary>
        /// The name argument is ignored and only the id is kept, whereas ABP's Change also sets the
        /// name of the current tenant.
        /// </summary>
        public IDisposable Change(Guid? id, string name = null)
        {
            var previous = _id.Value;
            _id.Value = id;
            return new DisposeAction(() => _id.Value = previous);
        }
    }
}

namespace Volo.Abp.Users
{
    public interface ICurrentUser
    {
        Guid? Id { get; }
        Guid? TenantId { get; }
    }

    public class CurrentUser : ICurrentUser, ITransientDependency
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public CurrentUser(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        private ClaimsPrincipal Principal => _httpContextAccessor.HttpContext?.User;

        public Guid? Id => Guid.TryParse(Principal?.FindFirst(ClaimTypes.NameIdentifier)?.Value, out var id) ? id : null;

        public Guid? TenantId => Guid.TryParse(Principal?.FindFirst("tenantid")?.Value, out var id) ? id : null;
    }

    public static class CurrentUserExtensions
    {
        public static Guid GetId(this ICurrentUser currentUser)
        {
            return currentUser.Id ?? throw new AbpException("The current user is not signed in.");
        }
    }
}

namespace Volo.Abp.Timing
{
    public interface IClock
    {
        DateTime Now { get; }
    }

    public class Clock : IClock, ISingletonDependency
    {
        public DateTime Now => DateTime.Now;
    }
}

namespace Volo.Abp.Guids
{
    public interface IGuidGenerator
    {
        Guid Create();
    }

    public class GuidGenerator : IGuidGenerator, ISingletonDependency
    {
        /// <summary>
        /// Gives random GUIDs from Guid.NewGuid, while ABP's default generator makes sequential
        /// ones.
        /// </summary>
        public Guid Create() => Guid.NewGuid();
    }
}
