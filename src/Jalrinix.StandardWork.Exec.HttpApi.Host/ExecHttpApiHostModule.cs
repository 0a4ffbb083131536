/*
 * Host module that exposes the application module's services as conventional controllers and adds
 * the StandIn sign-in. At startup it creates the database if none exists and runs the work-design
 * seeder synchronously.
 */
using Jalrinix.StandardWork.Exec.EntityFrameworkCore;
using Jalrinix.StandIn;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.Modularity;

namespace Jalrinix.StandardWork.Exec;

[DependsOn(typeof(ExecApplicationModule), typeof(ExecEntityFrameworkCoreModule))]
public class ExecHttpApiHostModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddConventionalControllers(typeof(ExecApplicationModule).Assembly);
        context.Services.AddStandInSignIn();
    }

    public override void OnApplicationInitialization(ApplicationInitializationContext context)
    {
        using var scope = context.ServiceProvider.CreateScope();
        // EnsureCreated builds the schema from the model only when no database exists, and it must
        // run before seeding, which writes to those tables.
        scope.ServiceProvider.GetRequiredService<ExecDbContext>().Database.EnsureCreated();
        scope.ServiceProvider.GetRequiredService<WorkDesignDataSeeder>().SeedAsync().GetAwaiter().GetResult();
    }
}
