using IsYeriApi.Endpoints;

var builder = WebApplication.CreateBuilder(args);

// ---- core: options, connection factory, authentication, logging
// ---- setup
builder.Services.Configure<IsYeriApi.Application.Options.LisansOptions>(builder.Configuration.GetSection(IsYeriApi.Application.Options.LisansOptions.SectionName));
builder.Services.Configure<IsYeriApi.Application.Options.ModulOptions>(builder.Configuration.GetSection(IsYeriApi.Application.Options.ModulOptions.SectionName));
builder.Services.Configure<IsYeriApi.Application.Options.AppVersionGateOptions>(builder.Configuration.GetSection(IsYeriApi.Application.Options.AppVersionGateOptions.SectionName));
builder.Services.AddHttpClient(IsYeriApi.Application.Services.LisansIstemcisi.HttpClientAdi);
builder.Services.AddSingleton<IsYeriApi.Application.Services.LisansIstemcisi>();
builder.Services.AddSingleton<IsYeriApi.Application.Services.SemaKurucu>();
builder.Services.AddSingleton<IsYeriApi.Application.Services.BakimDurumu>();
builder.Services.AddSingleton<IsYeriApi.Application.Interfaces.ICokmeKanitKaynagi, IsYeriApi.Infrastructure.Sistem.OlayGunluguKanitKaynagi>();
builder.Services.AddSingleton<IsYeriApi.Application.Interfaces.IGuncelleyiciGorevi, IsYeriApi.Infrastructure.Sistem.ZamanlayiciGuncelleyiciGorevi>();
builder.Services.AddSingleton<IsYeriApi.Application.Interfaces.IServisKaydi, IsYeriApi.Infrastructure.Sistem.WindowsServisKaydi>();
builder.Services.AddSingleton<IsYeriApi.Application.Interfaces.ITunelHazirlik, IsYeriApi.Infrastructure.Sistem.CloudflaredHazirlik>();
// ---- accounts
// ---- payments
builder.Services.Configure<IsYeriApi.Application.Options.WebOdemeOptions>(builder.Configuration.GetSection(IsYeriApi.Application.Options.WebOdemeOptions.SectionName));
builder.Services.AddDataProtection();
builder.Services.AddSingleton<IsYeriApi.Application.Services.WebOdemeKayitStore>();
builder.Services.AddHttpClient<IsYeriApi.Application.Interfaces.IAkbankPosClient, IsYeriApi.Application.Services.AkbankPosClient>();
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
app.MapIstemciEndpoints();
// ---- endpoints: accounts
// ---- endpoints: payments
app.MapGroup("/odeme").MapWebOdemeEndpoints();
// ---- endpoints: invoices
// ---- endpoints: deliveries
app.MapKatalogEndpoints();
// ---- endpoints: stock
// ---- endpoints: owner
// ---- end of endpoints

app.Run();

public partial class Program { }
