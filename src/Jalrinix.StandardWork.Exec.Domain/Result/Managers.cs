/*
 * Thin domain managers that forward each call to a single repository call and add no rules of
 * their own.
 */
using Volo.Abp.DependencyInjection;

namespace Jalrinix.StandardWork.Exec.Result;

public class DeviceInspectResultManager : IDeviceInspectResultManager, ITransientDependency
{
    private readonly IDeviceInspectResultRepository _repository;

    public DeviceInspectResultManager(IDeviceInspectResultRepository repository)
    {
        _repository = repository;
    }

    public Task<DeviceInspectResult> FindAsync(Guid id) => _repository.FindAsync(id);

    public Task<DeviceInspectResult> UpdateAsync(DeviceInspectResult deviceInspectResult) => _repository.UpdateAsync(deviceInspectResult);
}

public class InspectItemResultManager : IInspectItemResultManager, ITransientDependency
{
    private readonly IInspectItemResultRepository _repository;

    public InspectItemResultManager(IInspectItemResultRepository repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// autoSave: true flushes the insert at once; the update and delete calls pass no autoSave and
    /// rely on the surrounding unit of work to persist.
    /// </summary>
    public Task<InspectItemResult> CreateAsync(InspectItemResult inspectItemResult) => _repository.InsertAsync(inspectItemResult, autoSave: true);

    public Task<InspectItemResult> UpdateAsync(InspectItemResult inspectItemResult) => _repository.UpdateAsync(inspectItemResult);

    public Task DeleteAsync(Guid id) => _repository.DeleteAsync(id);

    /// <summary>
    /// Resolves the base FindAsync by entity Id, not the (inspectItemId, workResultIdentity)
    /// overload.
    /// </summary>
    public Task<InspectItemResult> FindAsync(Guid id) => _repository.FindAsync(id);
}
