// Stand-in for ABP (Volo.Abp): conventional HTTP controllers over application services, unit of work and error responses.
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Uow;

namespace Volo.Abp.AspNetCore.Mvc
{
    public static class AbpConventionalControllerExtensions
    {
        public static IMvcBuilder AddConventionalControllers(this IServiceCollection services, Assembly assembly)
        {
            services.AddSingleton<IControllerActivator, ServiceBasedControllerActivator>();
            return services.AddControllers(options =>
            {
                options.Conventions.Add(new ConventionalControllerConvention());
                options.Filters.Add<AbpExceptionFilter>();
                options.Filters.Add<AbpUnitOfWorkFilter>();
            }).ConfigureApplicationPartManager(manager =>
            {
                manager.ApplicationParts.Add(new AssemblyPart(assembly));
                manager.FeatureProviders.Add(new ConventionalControllerFeatureProvider(assembly));
            });
        }

        private static bool IsAppService(Type type) =>
            type.IsClass && !type.IsAbstract && type.IsPublic && !type.IsGenericType && typeof(IApplicationService).IsAssignableFrom(type);

        private class ConventionalControllerFeatureProvider : IApplicationFeatureProvider<ControllerFeature>
        {
            private readonly Assembly _assembly;

            public ConventionalControllerFeatureProvider(Assembly assembly)
            {
                _assembly = assembly;
            }

            public void PopulateFeature(IEnumerable<ApplicationPart> parts, ControllerFeature feature)
            {
                foreach (var type in _assembly.GetTypes().Where(IsAppService))
                {
                    if (!feature.Controllers.Contains(type.GetTypeInfo()))
                    {
                        feature.Controllers.Add(type.GetTypeInfo());
                    }
                }
            }
        }

        private class ConventionalControllerConvention : IApplicationModelConvention
        {
            public void Apply(ApplicationModel application)
            {
                foreach (var controller in application.Controllers.Where(c => IsAppService(c.ControllerType)))
                {
                    var service = Kebab(Regex.Replace(controller.ControllerType.Name, "(AppService|ApplicationService|Service)$", ""));
                    controller.ControllerName = service;
                    foreach (var action in controller.Actions.ToList())
                    {
                        if (action.ActionMethod.GetCustomAttribute<RemoteServiceAttribute>()?.IsEnabled == false)
                        {
                            controller.Actions.Remove(action);
                            continue;
                        }

                        Configure(service, action);
                    }
                }
            }

            private static void Configure(string service, ActionModel action)
            {
                var name = Regex.Replace(action.ActionMethod.Name, "Async$", "");
                // This stub picks the verb from only the Get, Update and Delete prefixes, so
                // everything else becomes POST; ABP also reads Put, Remove and Patch as PUT,
                // DELETE and PATCH.
                var verb = name.StartsWith("Get") ? "GET" : name.StartsWith("Update") ? "PUT" : name.StartsWith("Delete") ? "DELETE" : "POST";
                var hasId = action.Parameters.Any(p => p.ParameterName == "id");
                var template = "api/app/" + service;
                if (name != "GetList" && name != "Create" && !(hasId && name is "Get" or "Update" or "Delete"))
                {
                    template += "/" + Kebab(name);
                }

                if (hasId)
                {
                    template += "/{id}";
                }

                action.Selectors.Clear();
                action.Selectors.Add(new SelectorModel
                {
                    AttributeRouteModel = new AttributeRouteModel(new RouteAttribute(template)),
                    ActionConstraints = { new Microsoft.AspNetCore.Mvc.ActionConstraints.HttpMethodActionConstraint(new[] { verb }) }
                });

                var bodyTaken = verb is "GET" or "DELETE";
                foreach (var parameter in action.Parameters)
                {
                    var type = Nullable.GetUnderlyingType(parameter.ParameterType) ?? parameter.ParameterType;
                    var simple = type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Guid) || type == typeof(DateTime) || type == typeof(decimal);
                    BindingSource source;
                    if (parameter.ParameterName == "id")
                    {
                        source = BindingSource.Path;
                    }
                    else if (!simple && !bodyTaken && !type.IsArray)
                    {
                        source = BindingSource.Body;
                        bodyTaken = true;
                    }
                    else
                    {
                        source = BindingSource.Query;
                    }

                    parameter.BindingInfo = new BindingInfo { BindingSource = source };
                }
            }

            private static string Kebab(string name) => Regex.Replace(name, "(?<!^)([A-Z])", "-$1").ToLowerInvariant();
        }

        private class AbpUnitOfWorkFilter : IAsyncActionFilter
        {
            public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
            {
                // Unlike ABP, which begins a unit of work for each action, this filter begins
                // none. It only completes the manager's current unit of work, and only after the
                // action returned without an unhandled exception.
                var executed = await next();
                if (executed.Exception == null || executed.ExceptionHandled)
                {
                    await context.HttpContext.RequestServices.GetRequiredService<IUnitOfWorkManager>().Current.CompleteAsync();
                }
            }
        }

        private class AbpExceptionFilter : IExceptionFilter
        {
            public void OnException(ExceptionContext context)
            {
                var exception = context.Exception is TargetInvocationException { InnerException: not null } ? context.Exception.InnerException : context.Exception;
                // This stub maps only three cases. ABP also gives 400 for validation exceptions
                // and 401 or 403 for authorization exceptions, which become 500 here.
                var (status, code) = exception switch
                {
                    UserFriendlyException friendly => (403, friendly.Code),
                    EntityNotFoundException => (404, null),
                    _ => (500, null)
                };
                if (status == 500)
                {
                    context.HttpContext.RequestServices.GetRequiredService<ILogger<AbpExceptionFilter>>().LogError(exception, exception.Message);
                }

                // This stub sends the raw message to the client for every status, while ABP by
                // default hides it for exceptions that are not user friendly.
                context.Result = new ObjectResult(new { error = new { code, message = exception.Message } }) { StatusCode = status };
                context.ExceptionHandled = true;
            }
        }
    }
}
