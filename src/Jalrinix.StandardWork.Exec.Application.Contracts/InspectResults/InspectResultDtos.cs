/*
 * Transfer shapes for notes tied to a work result and optionally narrowed to a work, device or
 * inspect item through nullable ids. The read model holds FileTokens as a list and copy-to
 * recipients as UserDto objects. The create payload carries both as single strings, so converting
 * between the two forms happens outside these types.
 */
using Jalrinix.AbpExtensions.Users;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.StandardWork.Exec.InspectResults;

public class InspectResultDto : CreationAuditedEntityDto<Guid>
{
    public Guid? TenantId { get; set; }
    public Guid WorkResultIdentity { get; set; }
    public string Text { get; set; }
    public Guid? WorkId { get; set; }
    public string WorkName { get; set; }
    public Guid? DeviceId { get; set; }
    public string DeviceName { get; set; }
    public Guid? InspectItemId { get; set; }
    public string InspectItemName { get; set; }
    public Guid? ParentId { get; set; }
    public NoteType NoteType { get; set; }
    public string OldValue { get; set; }
    public string NewValue { get; set; }
    public UserDto User { get; set; }
    public List<UserDto> CopyToUsers { get; set; }
    public List<string> FileTokens { get; set; }
}

public class CreateInspectResultDto
{
    public Guid WorkResultIdentity { get; set; }
    public Guid? WorkId { get; set; }
    public string WorkName { get; set; }
    public Guid? DeviceId { get; set; }
    public string DeviceName { get; set; }
    public Guid? InspectItemId { get; set; }
    public string InspectItemName { get; set; }
    public Guid? ParentId { get; set; }
    public string Text { get; set; }
    public string FileTokens { get; set; }
    public string CopyToUserIdStrs { get; set; }
    public NoteType NoteType { get; set; }
}

public class UpdateInspectResultDto
{
    public string Text { get; set; }
}

/// <summary>
/// Paged query without sorting; the note-type filter is named NodeType though its type is NoteType.
/// </summary>
public class GetInspectResultInput : PagedResultRequestDto
{
    public Guid? WorkResultIdentity { get; set; }
    public Guid? WorkId { get; set; }
    public Guid? DeviceId { get; set; }
    public Guid? InspectItemId { get; set; }
    public NoteType? NodeType { get; set; }
}

/// <summary>
/// Creates one note and returns its read model.
/// </summary>
public interface IInspectResultAppService : IApplicationService
{
    Task<InspectResultDto> CreateAsync(CreateInspectResultDto input);
}
