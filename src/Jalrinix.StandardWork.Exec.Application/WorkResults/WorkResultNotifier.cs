using Jalrinix.NotificationManagement.Notifications;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.StandardWork.Exec.WorkResults;

public class WorkResultNotifier : ITransientDependency
{
    private readonly INotificationAppService _notificationAppService;
    public ILogger<WorkResultNotifier> Logger { get; set; }

    public WorkResultNotifier(INotificationAppService notificationAppService)
    {
        _notificationAppService = notificationAppService;
        // Starts with a no-op logger so logging calls work even if nothing replaces the Logger
        // property.
        Logger = NullLogger<WorkResultNotifier>.Instance;
    }

    public async Task NotifyAsync(WorkResultDto data)
    {
        try
        {
            Logger.LogDebug($"巡检结果消息发送：{JsonConvert.SerializeObject(data)}");
            if (data.WorkExecStatus == WorkflowStatus.Success || data.WorkExecStatus == WorkflowStatus.WaitForExecutionAudit)
            {
                // The camelCase resolver gives the notification content lowercase-first property
                // names, for example TenantId becomes tenantId. The debug log above keeps the
                // default names.
                var serializerSettings = new JsonSerializerSettings
                {
                    ContractResolver = new CamelCasePropertyNamesContractResolver()
                };
                // TargetUserIds is left empty and Sender is an empty string; only the tenant and
                // message type identify the notification here.
                await _notificationAppService.CreateNotificationAsync(new CreateNotificationDto()
                {
                    TenantId = data.TenantId,
                    TargetUserIds = new List<Guid>(),
                    Body = new CreateNotificationBodyDto
                    {
                        Content = JsonConvert.SerializeObject(data, serializerSettings),
                        EntityId = data.Id.ToString(),
                        MessageType = "StandardWork.Exec.NewWorkResult",
                        TenantId = data.TenantId
                    },

                    Sender = "",

                    NotificationType = NotificationType.Todo,
                    Severity = NotificationSeverity.Info
                });
                // Returning here skips the warning below, which is only meant for unfinished
                // results.
                return;
            }

            Logger.LogWarning("只有结果执行完成才会发送消息");

        }
        catch (Exception e)
        {
            // The error is only logged, so a failed notification never interrupts the caller.
            Logger.LogError(e, "提交结果时发送消息失败！");
        }
    }
}
