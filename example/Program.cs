/*
 * A tiny service that wires the library the way a real service does: Serilog, Swagger, session,
 * the library's services, a PostgreSQL DbContext, the endpoint cache filled from the Endpoints
 * setting, the start-up sync, and the middlewares in their order.
 */
using Example.Data;
using Microsoft.EntityFrameworkCore;
using ZALTEREL.Internal.Common.Extensions.Middlewares;
using ZALTEREL.Internal.Common.Helpers.SessionHelpers;
using ZALTEREL.Internal.Common.Helpers.WebApplicationHelpers;
using ZALTEREL.Internal.Common.Models.DTOs;
using ZALTEREL.Internal.Common.Reponsitories;
using ZALTEREL.Internal.Common.Services.BackgroundServices;
using ZALTEREL.Internal.Common.Services.Interfaces;
using ZALTEREL.Internal.Common.Services.Services;
using ZALTEREL.Internal.Common.UnitOfWorks;

var builder = WebApplication.CreateBuilder(args);
builder.AddEnviromentSerilog();
builder.AddEnviromentSwagger();
builder.Services.AddControllers();
builder.Services.AddHttpContextAccessor();
builder.Services.AddDistributedMemoryCache();
builder.Services.AddSession();
builder.Services.AddMemoryCache();
builder.Services.AddDbContext<ExampleDbContext>(options =>
    options.UseNpgsql(builder.Configuration.GetConnectionString("Default")));
// A request for the base DbContext type resolves to the same scoped ExampleDbContext, so code that
// depends on DbContext shares this request's context.
builder.Services.AddScoped<DbContext>(services => services.GetRequiredService<ExampleDbContext>());
builder.Services.AddScoped<ISessionService, SessionService>();
// The endpoint cache is a singleton. The list loaded at start-up lives for the whole app and is
// shared by every request.
builder.Services.AddSingleton<ICacheEndpointService, CacheEndpointService>();
builder.Services.AddScoped<IMicroserviceService, MicroserviceService>();
// Open generic registrations: IRepository<Product> resolves to Repository<Product>, one per
// request scope.
builder.Services.AddScoped(typeof(IRepository<>), typeof(Repository<>));
builder.Services.AddScoped(typeof(IUnitOfWork<>), typeof(UnitOfWork<>));
builder.Services.AddHostedService<SyncEndpointsBackgroundService>();

var app = builder.Build();

// The DbContext is scoped, so start-up work takes a scope of its own instead of resolving it from
// the root provider.
using (var scope = app.Services.CreateScope())
{
    // EnsureCreated builds the tables from the model when the database has none. It applies no
    // migrations and leaves existing tables unchanged.
    await scope.ServiceProvider.GetRequiredService<ExampleDbContext>().Database.EnsureCreatedAsync();
    // If the Endpoints section is missing, the cache is filled with an empty list instead of null.
    await scope.ServiceProvider.GetRequiredService<ICacheEndpointService>()
        .UpdateEndpoints(app.Configuration.GetSection("Endpoints").Get<List<EndpointCacheDto>>() ?? new());
}

app.UseEnviromentSwagger();
app.UseRouting();
// UseSession comes before the library middlewares, so HttpContext.Session is ready when they read
// or write it.
app.UseSession();
app.UseResponseDataFormatMiddleware();
app.UseErrorLogMiddleware();
app.UseSessionMiddleware();
// The transaction middleware is the last one before MapControllers, so it sits directly around the
// actions marked with TransactionAttribute.
app.UseTransactionMiddleware<ExampleDbContext>();
app.MapControllers();

app.Run();

public partial class Program
{
}
