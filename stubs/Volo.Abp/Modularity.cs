// Stand-in for ABP (Volo.Abp): modules, the start that walks them, conventional registration with property injection.
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application.Services;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;
using Volo.Abp.Modularity;

namespace Volo.Abp.Modularity
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DependsOnAttribute : Attribute
    {
        public Type[] DependedTypes { get; }

        public DependsOnAttribute(params Type[] dependedTypes)
        {
            DependedTypes = dependedTypes;
        }
    }

    public class ServiceConfigurationContext
    {
        public IServiceCollection Services { get; }

        public ServiceConfigurationContext(IServiceCollection services)
        {
            Services = services;
        }
    }

    public class ApplicationInitializationContext
    {
        public IServiceProvider ServiceProvider { get; }

        public ApplicationInitializationContext(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
        }
    }

    public abstract class AbpModule
    {
        protected internal ServiceConfigurationContext ServiceConfigurationContext { get; internal set; }

        public virtual void ConfigureServices(ServiceConfigurationContext context)
        {
        }

        public virtual void OnApplicationInitialization(ApplicationInitializationContext context)
        {
        }

        protected void Configure<TOptions>(Action<TOptions> configureOptions) where TOptions : class
        {
            ServiceConfigurationContext.Services.Configure(configureOptions);
        }
    }

    public class AbpModuleList : List<AbpModule>
    {
    }
}

namespace Volo.Abp
{
    public static class AbpApplicationExtensions
    {
        public static IServiceCollection AddApplication<TStartupModule>(this IServiceCollection services) where TStartupModule : AbpModule
        {
            var modules = new AbpModuleList();
            Visit(typeof(TStartupModule), modules, new HashSet<Type>());
            var assemblies = new HashSet<Assembly>();
            foreach (var module in modules)
            {
                if (assemblies.Add(module.GetType().Assembly))
                {
                    ConventionalRegistrar.AddAssembly(services, module.GetType().Assembly);
                }
            }

            var context = new ServiceConfigurationContext(services);
            // Only ConfigureServices runs here, while ABP also calls each module's
            // PreConfigureServices before it and PostConfigureServices after it.
            foreach (var module in modules)
            {
                module.ServiceConfigurationContext = context;
                module.ConfigureServices(context);
            }

            services.AddSingleton(modules);
            return services;
        }

        public static void InitializeApplication(this IApplicationBuilder app)
        {
            var context = new ApplicationInitializationContext(app.ApplicationServices);
            // Only OnApplicationInitialization is called, whereas ABP also runs the pre and post
            // initialization hooks of each module.
            foreach (var module in app.ApplicationServices.GetRequiredService<AbpModuleList>())
            {
                module.OnApplicationInitialization(context);
            }
        }

        private static void Visit(Type moduleType, AbpModuleList modules, HashSet<Type> visited)
        {
            if (!visited.Add(moduleType))
            {
                return;
            }

            foreach (var dependsOn in moduleType.GetCustomAttributes<DependsOnAttribute>())
            {
                foreach (var dependedType in dependsOn.DependedTypes)
                {
                    Visit(dependedType, modules, visited);
                }
            }

            modules.Add((AbpModule)Activator.CreateInstance(moduleType));
        }
    }
}

namespace Volo.Abp.DependencyInjection
{
    public interface ITransientDependency
    {
    }

    public interface ISingletonDependency
    {
    }

    public interface IScopedDependency
    {
    }

    public interface IAbpLazyServiceProvider
    {
        T LazyGetRequiredService<T>();
    }

    public class AbpLazyServiceProvider : IAbpLazyServiceProvider, ITransientDependency
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly Dictionary<Type, object> _services = new();

        public AbpLazyServiceProvider(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public T LazyGetRequiredService<T>()
        {
            if (!_services.TryGetValue(typeof(T), out var service))
            {
                service = _services[typeof(T)] = _serviceProvider.GetRequiredService<T>();
            }

            return (T)service;
        }
    }

    public static class ConventionalRegistrar
    {
        private static readonly Type[] Conventions =
        {
            typeof(ITransientDependency), typeof(ISingletonDependency), typeof(IScopedDependency), typeof(IApplicationService),
            typeof(ILocalEventHandler<>), typeof(IAsyncBackgroundJob<>), typeof(IRepository)
        };

        public static void AddAssembly(IServiceCollection services, Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition))
            {
                var interfaces = type.GetInterfaces();
                if (!interfaces.Any(i => Conventions.Contains(i.IsGenericType ? i.GetGenericTypeDefinition() : i)))
                {
                    continue;
                }

                var lifetime = interfaces.Contains(typeof(ISingletonDependency)) ? ServiceLifetime.Singleton
                    : interfaces.Contains(typeof(IScopedDependency)) ? ServiceLifetime.Scoped : ServiceLifetime.Transient;
                services.Add(new ServiceDescriptor(type, sp => Create(sp, type), lifetime));
                // Every interface other than the convention markers is exposed, whereas ABP by
                // default exposes the class and only those interfaces whose name matches the class
                // name.
                foreach (var exposed in interfaces.Where(i => !Conventions.Contains(i) && !i.IsGenericTypeDefinition))
                {
                    services.Add(new ServiceDescriptor(exposed, sp => sp.GetRequiredService(type), lifetime));
                }
            }
        }

        public static object Create(IServiceProvider serviceProvider, Type type)
        {
            var instance = ActivatorUtilities.CreateInstance(serviceProvider, type);
            var isService = serviceProvider.GetRequiredService<IServiceProviderIsService>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var property in t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (property.SetMethod?.IsPublic == true && property.GetIndexParameters().Length == 0 && isService.IsService(property.PropertyType))
                    {
                        property.SetValue(instance, serviceProvider.GetService(property.PropertyType));
                    }
                }
            }

            return instance;
        }
    }
}
