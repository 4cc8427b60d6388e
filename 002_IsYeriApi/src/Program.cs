using IsYeriApi.Endpoints;

var builder = WebApplication.CreateBuilder(args);

// ---- core: options, connection factory, authentication, logging
// ---- setup
// ---- accounts
// ---- payments
// ---- invoices
// ---- deliveries
builder.Services.AddHttpContextAccessor();
builder.Services.AddScoped<IsYeriApi.Application.Interfaces.IKatalogService, IsYeriApi.Application.Services.KatalogService>();
builder.Services.Configure<IsYeriApi.Application.Options.KatalogBildirimOptions>(builder.Configuration.GetSection(IsYeriApi.Application.Options.KatalogBildirimOptions.SectionName));
builder.Services.AddHostedService<IsYeriApi.Application.Services.KatalogBildirimService>();
// ---- stock
// ---- owner
// ---- end of registrations

var app = builder.Build();

// ---- middlewares (core), in the order their comments imply
// ---- end of middlewares

// ---- endpoints: core
// ---- endpoints: setup
// ---- endpoints: accounts
// ---- endpoints: payments
// ---- endpoints: invoices
// ---- endpoints: deliveries
app.MapKatalogEndpoints();
// ---- endpoints: stock
// ---- endpoints: owner
// ---- end of endpoints

app.Run();

public partial class Program { }
