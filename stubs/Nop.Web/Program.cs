// Stand-in for nopCommerce: the store's entry point (dotnet run --project stubs/Nop.Web --urls http://localhost:5000).
using Nop.Web;
using Nop.Web.Framework.DependencyInjection;

var builder = WebApplication.CreateBuilder(args);
builder.ConfigureNopServices();
var app = builder.Build();
await app.ConfigureNopPipelineAsync();
app.MapLicenceServerStandIn();
app.Run();

public partial class Program { }
