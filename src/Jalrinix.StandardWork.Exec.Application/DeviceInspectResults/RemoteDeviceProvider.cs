/*
 * Looks up a device by id through the injected device application service and maps its code, id
 * and name into a DeviceInfo, returning null if the lookup or mapping throws.
 */
using Jalrinix.EquipmentManagement.Devices;
using Jalrinix.StandardWork.Exec.WorkResultsEvent;
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.StandardWork.Exec.DeviceInspectResults
{
    /// <summary>
    /// 远程调用的设备信息
    /// </summary>
    public class RemoteDeviceProvider : IDeviceProvider, ITransientDependency
    {
        private readonly IDeviceAppService _deviceAppService;

        public RemoteDeviceProvider(IDeviceAppService deviceAppService)
        {
            _deviceAppService = deviceAppService;
        }

        public async Task<DeviceInfo> GetAsync(Guid deviceId)
        {
            try
            {
                var deviceDto = await _deviceAppService.GetAsync(deviceId);
                // Only these three fields are copied; any other DeviceInfo members keep their
                // defaults.
                return new DeviceInfo()
                {
                    DeviceCode = deviceDto.Code,
                    DeviceId = deviceDto.Id,
                    DeviceName = deviceDto.Name
                };
            }
            catch (Exception)
            {
                // Every exception, including one from a null dto, ends here as null, so callers
                // must null-check the result.
                return null;
            }
        }
    }
}
