// Stand-in for the other services (NotificationManagement, Workflow, EquipmentManagement, DataOpening), the stand-in data and sign-in.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Jalrinix.AbpExtensions.Users;
using Jalrinix.EquipmentManagement.Devices;
using Jalrinix.NotificationManagement.Notifications;
using Jalrinix.StandIn;
using Jalrinix.Workflow.WorkflowInstances;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Users;

namespace Jalrinix.StandIn
{
    public class StandInData : ISingletonDependency
    {
        public List<UserDto> Users { get; set; } = new();
        public List<DeviceDto> Devices { get; set; } = new();
        public List<string> WorkflowCodes { get; set; } = new();
        public List<StandInWork> Works { get; set; } = new();

        public StandInData()
        {
            JsonConvert.PopulateObject(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "standin-data.json")), this);
        }
    }

    public class StandInSignInHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        public const string Scheme = "StandIn";
        private readonly StandInData _data;

        public StandInSignInHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, StandInData data)
            : base(options, logger, encoder)
        {
            _data = data;
        }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            var header = Request.Headers["X-User-Id"].FirstOrDefault();
            if (header == null)
            {
                return Task.FromResult(AuthenticateResult.NoResult());
            }

            var user = _data.Users.FirstOrDefault(x => Guid.TryParse(header, out var id) && x.Id == id);
            if (user == null)
            {
                return Task.FromResult(AuthenticateResult.Fail("Unknown user"));
            }

            var identity = new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()), new Claim("tenantid", user.TenantId?.ToString() ?? "")
            }, Scheme);
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme)));
        }
    }

    public class StandInPolicyProvider : IAuthorizationPolicyProvider
    {
        private static readonly AuthorizationPolicy SignedIn = new AuthorizationPolicyBuilder(StandInSignInHandler.Scheme).RequireAuthenticatedUser().Build();

        public Task<AuthorizationPolicy> GetPolicyAsync(string policyName) => Task.FromResult(SignedIn);

        public Task<AuthorizationPolicy> GetDefaultPolicyAsync() => Task.FromResult(SignedIn);

        public Task<AuthorizationPolicy> GetFallbackPolicyAsync() => Task.FromResult(SignedIn);
    }

    public static class StandInSignInExtensions
    {
        public static IServiceCollection AddStandInSignIn(this IServiceCollection services)
        {
            services.AddAuthentication(StandInSignInHandler.Scheme).AddScheme<AuthenticationSchemeOptions, StandInSignInHandler>(StandInSignInHandler.Scheme, null);
            services.AddAuthorization();
            services.AddSingleton<IAuthorizationPolicyProvider, StandInPolicyProvider>();
            return services;
        }

        public static IApplicationBuilder UseStandInSignIn(this IApplicationBuilder app)
        {
            app.UseAuthentication();
            app.Use(async (context, next) =>
            {
                var currentUser = context.RequestServices.GetRequiredService<ICurrentUser>();
                using (context.RequestServices.GetRequiredService<ICurrentTenant>().Change(currentUser.TenantId))
                {
                    await next();
                }
            });
            return app.UseAuthorization();
        }
    }
}

namespace Jalrinix.NotificationManagement.Notifications
{
    public enum NotificationSeverity
    {
        Info = 0,
        Warn = 1,
        Error = 2
    }

    public enum NotificationType
    {
        Document = 0,
        Todo = 1,
        StandardWork = 2
    }

    public class CreateNotificationBodyDto
    {
        public string Content { get; set; }
        public string EntityId { get; set; }
        public string MessageType { get; set; }
        public List<string> Files { get; set; } = new();
        public Guid? TenantId { get; set; }
        public Dictionary<string, object> ExtraProperties { get; set; } = new();
    }

    public class CreateNotificationDto
    {
        public Guid? TenantId { get; set; }
        public List<Guid> TargetUserIds { get; set; } = new();
        public NotificationSeverity Severity { get; set; }
        public NotificationType NotificationType { get; set; }
        public string Sender { get; set; }
        public CreateNotificationBodyDto Body { get; set; }
    }

    public interface INotificationAppService
    {
        Task CreateNotificationAsync(CreateNotificationDto input);
    }

    public class NotificationAppService : INotificationAppService, ISingletonDependency
    {
        private readonly ILogger<NotificationAppService> _logger;
        public List<CreateNotificationDto> Notifications { get; } = new();

        public NotificationAppService(ILogger<NotificationAppService> logger)
        {
            _logger = logger;
        }

        public Task CreateNotificationAsync(CreateNotificationDto input)
        {
            lock (Notifications)
            {
                Notifications.Add(input);
            }

            _logger.LogInformation("Notification sent: {MessageType} entity {EntityId} to [{Users}]", input.Body?.MessageType, input.Body?.EntityId,
                string.Join(",", input.TargetUserIds));
            return Task.CompletedTask;
        }
    }
}

namespace Jalrinix.Workflow.WorkflowInstances
{
    public class CreateWorkflowInstanceDto
    {
        public string BusinessCode { get; set; }
        public Guid BusinessDataId { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        public string Title { get; set; }
        public Guid WorkflowDefinitionId { get; set; }
        public Dictionary<string, string> ExtraProperties { get; set; } = new();
    }

    public class RestartWorkflowInstanceDto
    {
        public string BusinessCode { get; set; }
        public Guid BusinessDataId { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        public string Title { get; set; }
        public Guid WorkflowInstanceId { get; set; }
    }

    public class WorkflowInstanceDto
    {
        public Guid Id { get; set; }
    }
}

namespace Jalrinix.Workflow.Workflows
{
    public class WorkflowSettingDto
    {
        public bool IsEnabled { get; set; }
    }

    public interface IWorkflowSettingAppService
    {
        Task<WorkflowSettingDto> GetSettingByBusinessCodeAsync(string businessCode);
    }

    public interface IWorkflowInstanceAppService
    {
        Task<WorkflowInstanceDto> CreateAsync(CreateWorkflowInstanceDto input);
        Task RestartAsync(RestartWorkflowInstanceDto input);
    }

    public class WorkflowSettingAppService : IWorkflowSettingAppService, ISingletonDependency
    {
        private readonly StandInData _data;

        public WorkflowSettingAppService(StandInData data)
        {
            _data = data;
        }

        public Task<WorkflowSettingDto> GetSettingByBusinessCodeAsync(string businessCode)
        {
            return Task.FromResult(new WorkflowSettingDto { IsEnabled = _data.WorkflowCodes.Contains(businessCode) });
        }
    }

    public class WorkflowInstanceAppService : IWorkflowInstanceAppService, ISingletonDependency
    {
        private readonly ILogger<WorkflowInstanceAppService> _logger;

        public WorkflowInstanceAppService(ILogger<WorkflowInstanceAppService> logger)
        {
            _logger = logger;
        }

        public Task<WorkflowInstanceDto> CreateAsync(CreateWorkflowInstanceDto input)
        {
            var instance = new WorkflowInstanceDto { Id = Guid.NewGuid() };
            _logger.LogInformation("Workflow started: {InstanceId} {BusinessCode} for {BusinessDataId} ({Title})", instance.Id, input.BusinessCode, input.BusinessDataId, input.Title);
            return Task.FromResult(instance);
        }

        public Task RestartAsync(RestartWorkflowInstanceDto input)
        {
            _logger.LogInformation("Workflow restarted: {InstanceId} {BusinessCode} for {BusinessDataId}", input.WorkflowInstanceId, input.BusinessCode, input.BusinessDataId);
            return Task.CompletedTask;
        }
    }
}

namespace Jalrinix.EquipmentManagement
{
    public class EquipmentManagementApplicationContractsModule : AbpModule
    {
    }
}

namespace Jalrinix.EquipmentManagement.Devices
{
    public class DeviceDto
    {
        public Guid Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
    }

    public interface IDeviceAppService
    {
        Task<DeviceDto> GetAsync(Guid id);
    }

    public class DeviceAppService : IDeviceAppService, ISingletonDependency
    {
        private readonly StandInData _data;

        public DeviceAppService(StandInData data)
        {
            _data = data;
        }

        public Task<DeviceDto> GetAsync(Guid id)
        {
            return Task.FromResult(_data.Devices.FirstOrDefault(x => x.Id == id) ?? throw new EntityNotFoundException(typeof(DeviceDto), id));
        }
    }
}

namespace Jalrinix.DataOpening
{
    public class DataOpeningApplicationContractsModule : AbpModule
    {
    }

    public interface IDataLookupAppService
    {
    }
}
