/*
 * Shared base for the Exec application services, giving them the current app, a user mapper and
 * error describers alongside the ABP service helpers.
 */
using Jalrinix.AbpExtensions.AppUser;
using Jalrinix.AbpExtensions.Users.Mapping;
using Jalrinix.StandardWork.Exec.Localization;
using Jalrinix.StandardWork.WorkDesign;
using Volo.Abp.Application.Services;


namespace Jalrinix.StandardWork.Exec;

public abstract class ExecAppService : ApplicationService
{
    protected ICurrentApp CurrentApp => LazyServiceProvider.LazyGetRequiredService<ICurrentApp>();
    public IUserMapper UserMapper { get; set; }
    protected DataErrorDescriber DataDescriber { get; set; }
    public ExecErrorDescriber ErrorDescriber { get; set; }
    protected ExecAppService()
    {
        // Setting these here makes L[...] and ObjectMapper in every derived service use
        // ExecResource and this module's AutoMapper profiles.
        LocalizationResource = typeof(ExecResource);
        ObjectMapperContext = typeof(ExecApplicationModule);
    }
}
