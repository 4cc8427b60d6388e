using System.Threading.RateLimiting;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using IsYeriApi.Endpoints;
using IsYeriApi.Infrastructure.Data;
using IsYeriApi.Infrastructure.Repositories;
using IsYeriApi.Middleware;
using IsYeriApi.Security;

var builder = WebApplication.CreateBuilder(args);

// ---- core: options, connection factory, authentication, logging
var yapilandirma = builder.Configuration;
builder.Services.Configure<ApiSecurityOptions>(yapilandirma.GetSection(ApiSecurityOptions.SectionName));
builder.Services.Configure<MikroApiOptions>(yapilandirma.GetSection(MikroApiOptions.SectionName));
builder.Services.Configure<SaticiOptions>(yapilandirma.GetSection(SaticiOptions.SectionName));
builder.Services.Configure<IstemciHizLimitiOptions>(yapilandirma.GetSection(IstemciHizLimitiOptions.SectionName));
builder.Services.AyarOkuyucuKaydet(yapilandirma, MikroDamgaKurali.Oku);
var dosyaLogu = new FileLoggerProvider(Path.Combine(builder.Environment.ContentRootPath, "logs"));
builder.Logging.AddProvider(dosyaLogu);
builder.Services.AddSingleton(dosyaLogu);
builder.Services.AddHostedService<FileLoggerFlushService>();
builder.Services.AddMemoryCache();
builder.Services.AddSingleton<SqlConnectionFactory>();
builder.Services.AddScoped<IAuthRepository, AuthRepository>();
builder.Services.AddScoped<IAuthTokenRepository, AuthTokenRepository>();
builder.Services.AddScoped<IAuthService, AuthService>();
builder.Services.AddScoped<IAuthScopeService, AuthScopeService>();
builder.Services.AddSingleton<ILoginAttemptTracker, LoginAttemptTracker>();
builder.Services.AddScoped<KullaniciYonetimiRepository>();
builder.Services.AddScoped<IKullaniciYonetimiRepository>(sp => sp.GetRequiredService<KullaniciYonetimiRepository>());
builder.Services.AddScoped<IGelistiriciHesabiRepository>(sp => sp.GetRequiredService<KullaniciYonetimiRepository>());
builder.Services.AddScoped<KullaniciYonetimiService>();
builder.Services.AddScoped<IApiKullanimLogRepository, ApiKullanimLogRepository>();
builder.Services.AddSingleton<ApiKullanimLogWriter>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<ApiKullanimLogWriter>());
builder.Services.AddTransient<MikroApiSiraHandler>();
builder.Services.AddHttpClient(MikroApiClient.HttpClientName).AddHttpMessageHandler<MikroApiSiraHandler>();
builder.Services.AddSingleton<IMikroApiClient, MikroApiClient>();
builder.Services.AddSingleton<IKullaniciHizLimiti, KullaniciHizLimiti>();
builder.Services.AddScoped<ISistemAskiRepository, SistemAskiRepository>();
builder.Services.AddScoped<ILisansRepository, LisansRepository>();
builder.Services.AddSingleton<SistemAskiSaglayici>();
builder.Services.AddSingleton<LisansSaglayici>();
builder.Services.AddSingleton<EtkinKademeSaglayici>();
builder.Services.AddRateLimiter(o =>
{
    o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    foreach (var (ad, dakikalik) in new[] { ("login", 10), ("messaging", 60), ("notifications", 30), ("pos-non3d", 10) })
        o.AddPolicy(ad, ctx => RateLimitPartition.GetFixedWindowLimiter(IstemciIpCozumleyici.Coz(ctx) ?? "",
            _ => new FixedWindowRateLimiterOptions { PermitLimit = dakikalik, Window = TimeSpan.FromMinutes(1) }));
});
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
builder.Services.AyarOkuyucuKaydet(yapilandirma, StokOptions.Oku);
builder.Services.AyarOkuyucuKaydet(yapilandirma, StokMaliyetOptions.Oku);
builder.Services.Configure<TcmbKurOptions>(yapilandirma.GetSection(TcmbKurOptions.SectionName));
builder.Services.AddScoped<IStokRepository, StokRepository>();
builder.Services.AddScoped<IStokService, StokService>();
builder.Services.AddScoped<IStokResimService, StokResimService>();
builder.Services.AddScoped<StokListePdfService>();
builder.Services.AddScoped<IStokAcmaRepository, StokAcmaRepository>();
builder.Services.AddScoped<IStokAcmaService, StokAcmaService>();
builder.Services.AddScoped<IStokMaliyetRepository, StokMaliyetRepository>();
builder.Services.AddScoped<IStokMaliyetService, StokMaliyetService>();
builder.Services.AddSingleton<MaliyetSyncKoordinator>();
builder.Services.AddHostedService<StokMaliyetSyncService>();
builder.Services.AddScoped<ITcmbKurRepository, TcmbKurRepository>();
builder.Services.AddHttpClient<ITcmbKurService, TcmbKurService>();
// ---- owner
// ---- end of registrations

var app = builder.Build();

// ---- middlewares (core), in the order their comments imply
app.UseApiKullanimLogging();
app.UseCalismaFirmasi();
app.UseApiKeyAuthentication();
app.UseRouting();
app.UseAppVersionGate();
app.UseLisansModulGate();
app.UseSistemAskiGate();
app.UseRateLimiter();
app.UsePresencePiggyback();
// ---- end of middlewares

// ---- endpoints: core
app.MapHealthEndpoints();
app.MapAuthEndpoints();
app.MapKullaniciYonetimiEndpoints();
// ---- endpoints: setup
app.MapIstemciEndpoints();
// ---- endpoints: accounts
// ---- endpoints: payments
app.MapGroup("/odeme").MapWebOdemeEndpoints();
// ---- endpoints: invoices
// ---- endpoints: deliveries
app.MapKatalogEndpoints();
// ---- endpoints: stock
app.MapStokAcmaEndpoints();
app.MapGroup("/api/v1").MapTcmbKurEndpoints();
// ---- endpoints: owner
// ---- end of endpoints

app.Run();

public partial class Program { }
