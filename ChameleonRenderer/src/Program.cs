using ChameleonRenderer.Data;
using ChameleonRenderer.Repositories;
using ChameleonRenderer.Services;
using Microsoft.EntityFrameworkCore;
using Syridor.Chameleon.CustomSources;

var builder = WebApplication.CreateBuilder(args);

// Custom JSON sources are folders under this root; a relative root is under the content root.
var customSourcesRoot = Path.GetFullPath(builder.Configuration["CustomSourcesRoot"] ?? "CustomSources", builder.Environment.ContentRootPath);
CustomSourcesLayout.Configure(() => customSourcesRoot);

// The controllers pass JObjects to Ok(...), which only Newtonsoft writes as JSON.
builder.Services.AddControllers().AddNewtonsoftJson();
builder.Services.AddDbContext<ApplicationDbContext>(options =>
    options.UseSqlite(builder.Configuration.GetConnectionString("Chameleon")));
builder.Services.AddScoped<ILanverelRepository, LanverelRepository>();
builder.Services.AddScoped<IImportRepository, ImportRepository>();
builder.Services.AddScoped<IConnectionRepository, ConnectionRepository>();
builder.Services.AddScoped<RelatedMediaImportService>();
// These hold state across requests.
builder.Services.AddSingleton<LongRunningOperationRegistry>();
builder.Services.AddSingleton<LanverelContentTypesCache>();
builder.Services.AddSingleton<LanverelInitState>();
builder.Services.AddSingleton<LanverelSchemaLogger>();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
    scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureCreated();

app.MapControllers();
app.Run();

public partial class Program
{
}
