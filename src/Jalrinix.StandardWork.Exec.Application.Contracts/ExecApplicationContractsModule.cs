/*
 * Declares the contracts module with a DependsOn on ExecDomainModule, so that module loads first.
 */
using Volo.Abp.Modularity;

namespace Jalrinix.StandardWork.Exec;

[DependsOn(typeof(ExecDomainModule))]
public class ExecApplicationContractsModule : AbpModule
{
}
