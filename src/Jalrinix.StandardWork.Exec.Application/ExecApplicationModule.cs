/*
 * Wires the Exec application layer into ABP. It depends on the domain, contracts, work-design,
 * data-opening and equipment modules, registers this module's AutoMapper profiles, and swaps in a
 * device provider.
 */
using Jalrinix.DataOpening;
using Jalrinix.EquipmentManagement;
using Jalrinix.StandardWork.Exec.DeviceInspectResults;
using Jalrinix.StandardWork.Exec.WorkResultsEvent;
using Jalrinix.StandardWork.WorkDesign;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Volo.Abp.Application;
using Volo.Abp.AutoMapper;
using Volo.Abp.Modularity;

namespace Jalrinix.StandardWork.Exec;

[DependsOn(
    typeof(ExecDomainModule),
    typeof(ExecApplicationContractsModule),
    typeof(AbpDddApplicationModule),
    typeof(AbpAutoMapperModule),
    typeof(WorkDesignApplicationModule),
    typeof(DataOpeningApplicationContractsModule),
    typeof(EquipmentManagementApplicationContractsModule)
)]
public class ExecApplicationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAutoMapperObjectMapper<ExecApplicationModule>();
        Configure<AbpAutoMapperOptions>(options =>
        {
            // Passing true validates every map in the scanned profiles when the mapper
            // configuration is built, so an unmapped member fails early instead of on first use.
            options.AddMaps<ExecApplicationModule>(true);
        });
        // Replace drops any earlier IDeviceProvider registration, so each resolve yields a new
        // RemoteDeviceProvider.
        context.Services.Replace(ServiceDescriptor.Transient<IDeviceProvider, RemoteDeviceProvider>());
    }
}
