using Jalrinix.StandardWork.Exec;
using Jalrinix.StandIn;
using Volo.Abp;

// Builds the ABP application from ExecHttpApiHostModule, initializes it, then adds routing,
// sign-in middleware and controllers, in that order.
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddApplication<ExecHttpApiHostModule>();

var app = builder.Build();
app.InitializeApplication();
app.UseRouting();
app.UseStandInSignIn();
app.MapControllers();
app.Run();

public partial class Program
{
}
