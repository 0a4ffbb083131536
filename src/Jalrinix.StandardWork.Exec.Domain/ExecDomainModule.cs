/*
 * Declares the execution domain module, which ABP starts only after the work design application
 * module.
 */
using Jalrinix.StandardWork.WorkDesign;
using Volo.Abp.Modularity;

namespace Jalrinix.StandardWork.Exec;

[DependsOn(typeof(WorkDesignApplicationModule))]
public class ExecDomainModule : AbpModule
{
}
