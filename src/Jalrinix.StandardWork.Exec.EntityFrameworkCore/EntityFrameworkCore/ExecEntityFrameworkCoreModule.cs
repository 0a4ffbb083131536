/*
 * Registers ExecDbContext with ABP on SQLite, using the "Default" connection string from
 * configuration. It also resolves IWorkDesignDbContext per scope from ExecDbContext, so
 * work-design code runs against the execution database.
 */
using Jalrinix.StandardWork.WorkDesign;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;

namespace Jalrinix.StandardWork.Exec.EntityFrameworkCore;

[DependsOn(typeof(ExecDomainModule))]
public class ExecEntityFrameworkCoreModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAbpDbContext<ExecDbContext>((sp, options) =>
            options.UseSqlite(sp.GetRequiredService<IConfiguration>().GetConnectionString("Default")));
        context.Services.AddScoped<IWorkDesignDbContext>(sp => sp.GetRequiredService<ExecDbContext>());
    }
}
