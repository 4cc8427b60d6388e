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
