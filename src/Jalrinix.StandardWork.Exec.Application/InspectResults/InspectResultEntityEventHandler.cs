/*
 * Turns each newly created InspectResult into notifications sent through INotificationAppService.
 * First it always sends a Document notification that carries the whole entity as JSON and its file
 * tokens. Then, only when the entity lists copy-to users, it sends a second StandardWork
 * notification to those users. That one has a fixed message and ids held as extra properties.
 */
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.NotificationManagement.Notifications;
using Newtonsoft.Json;
using Volo.Abp.Domain.Entities.Events;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.Uow;

namespace Jalrinix.StandardWork.Exec.InspectResults
{
    /// <summary>
    /// Handles only creation events. As a transient dependency, each resolution builds a new
    /// instance.
    /// </summary>
    public class InspectResultEntityEventHandler : ILocalEventHandler<EntityCreatedEventData<InspectResult>>,ITransientDependency
    {
        private readonly INotificationAppService _notificationAppService;

        public InspectResultEntityEventHandler(INotificationAppService notificationAppService)
        {
            _notificationAppService = notificationAppService;
        }

        /// <summary>
        /// Runs both notification calls inside one ABP unit of work.
        /// </summary>
        [UnitOfWork]
        public async Task HandleEventAsync(EntityCreatedEventData<InspectResult> eventData)
        {

            // Content is the full serialized entity, so every serialized property reaches the
            // receiver. An entity with no file tokens yields an empty Files list.
            var dto = new CreateNotificationDto()
            {
                TargetUserIds = new(),
                Severity = NotificationSeverity.Info,
                NotificationType = NotificationType.Document,
                Sender = "作业审核",
                Body = new()
                {
                    Content = JsonConvert.SerializeObject(eventData.Entity),
                    EntityId =
                        eventData.Entity.Id.ToString(),
                    MessageType = "TalkData",
                    Files = eventData.Entity.FileTokens.Select(x => x.FileToken).ToList(),
                }
            };

            // Awaited before the copy-user branch, so if this call throws, the second notification
            // is never sent.
            await _notificationAppService.CreateNotificationAsync(dto);
            // #28196 【管理平台】PC端移动端对接消息接口，标准作业模块中创建远程巡检备注后消息通知给回复的用户
            // 创建远程巡检备注后消息通知给回复的用户

            if (eventData.Entity.CopyToUsers.Any())
            {
                // Built only when CopyToUsers is non-empty. User ids are passed as they are,
                // duplicates included.
                var notificationDto = new CreateNotificationDto()
                {
                    TargetUserIds = eventData.Entity.CopyToUsers.Select(x => x.UserId).ToList(),
                    Severity = NotificationSeverity.Info,
                    NotificationType = NotificationType.StandardWork,
                    Sender = "StandardWork",
                    Body = new()
                    {
                        Content = "【现场巡检】有一条巡检备注提到了你！",
                        EntityId =
                            eventData.Entity.Id.ToString(),
                        MessageType = "StandardWork.CopyUserMessage",
                        Files = eventData.Entity.FileTokens.Select(x => x.FileToken).ToList(),
                    }
                };
                // These keys let a client open the work, device and inspect item directly without
                // parsing Content.
                notificationDto.Body.ExtraProperties.Add("remark", eventData.Entity.Text); // 备注描述
                notificationDto.Body.ExtraProperties.Add("workId", eventData.Entity.WorkId); // 作业任务GUID
                notificationDto.Body.ExtraProperties.Add("deviceId", eventData.Entity.DeviceId); // 现场ID
                notificationDto.Body.ExtraProperties.Add("inspectItemId", eventData.Entity.InspectItemId); // 巡检项ID
                await _notificationAppService.CreateNotificationAsync(notificationDto);
            }
        }
    }
}
