using System.Threading.RateLimiting;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using IsYeriApi.Endpoints;
using IsYeriApi.Infrastructure.Data;
using IsYeriApi.Infrastructure.Messaging;
using IsYeriApi.Infrastructure.Repositories;
using IsYeriApi.Infrastructure.Sistem;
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
// The wizard writes its choices (connection string, keys, licence) to appsettings.Kurulum.json beside the program; it is read and reloaded as configuration.
builder.Configuration.AddJsonFile(IsYeriApi.Common.Kurulum.DosyaYolu(AppContext.BaseDirectory), optional: true, reloadOnChange: true);
builder.Services.Configure<LisansOptions>(builder.Configuration.GetSection(LisansOptions.SectionName));
builder.Services.Configure<ModulOptions>(builder.Configuration.GetSection(ModulOptions.SectionName));
builder.Services.Configure<AppVersionGateOptions>(builder.Configuration.GetSection(AppVersionGateOptions.SectionName));
builder.Services.AddHttpClient(LisansIstemcisi.HttpClientAdi);
builder.Services.AddSingleton<LisansIstemcisi>();
builder.Services.AddSingleton<SemaKurucu>();
builder.Services.AddSingleton<BakimDurumu>();
builder.Services.AddSingleton<ICokmeKanitKaynagi, OlayGunluguKanitKaynagi>();
builder.Services.AddSingleton<ApiCokmeDefteri>();
builder.Services.AddSingleton<IGuncelleyiciGorevi, ZamanlayiciGuncelleyiciGorevi>();
builder.Services.AddSingleton<IServisKaydi, WindowsServisKaydi>();
builder.Services.AddSingleton<ITunelHazirlik, CloudflaredHazirlik>();
builder.Services.Configure<LogRetentionOptions>(builder.Configuration.GetSection(LogRetentionOptions.SectionName));
builder.Services.AddSingleton<ISurecCalistirici, SurecCalistirici>();
builder.Services.AddSingleton<SqlOrnekKesfi>();
builder.Services.AddSingleton<TunelKurucu>();
builder.Services.AddSingleton<KritikIsSayaci>();
builder.Services.AddHostedService<LogRetentionService>();
builder.Services.AddHostedService<KilitCozucuService>();
builder.Services.AddScoped<IKilitCozucuRepository, KilitCozucuRepository>();
builder.Services.AddScoped<IKilitOlcumRepository, KilitOlcumRepository>();
builder.Services.AddScoped<ISistemUyariAliciRepository, SistemUyariAliciRepository>();
builder.Services.Configure<NabizUyariOptions>(builder.Configuration.GetSection(NabizUyariOptions.SectionName));
builder.Services.Configure<DestekTaramaOptions>(builder.Configuration.GetSection(DestekTaramaOptions.SectionName));
builder.Services.AddSingleton<KurulumService>();
builder.Services.AddHostedService<KurulumBakimServisi>();
builder.Services.AddSingleton<LisansNabizService>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<LisansNabizService>());
builder.Services.AddScoped<GelistiriciHesapEmri>();
builder.Services.AddScoped<INabizUyariRepository, NabizUyariRepository>();
builder.Services.AddScoped(sp => new Lazy<KullaniciPushGonderici>(sp.GetRequiredService<KullaniciPushGonderici>));
builder.Services.AddScoped<NabizUyariBildirici>();
builder.Services.AddHostedService<NabizUyariService>();
builder.Services.AddScoped<IGelistiriciNabizRepository, GelistiriciNabizRepository>();
builder.Services.AddHostedService<ApiCokmeIzleyici>();
builder.Services.AddSingleton<IsYeriApi.Application.Services.DestekTarama.KurulumTaramasi>();
builder.Services.AddHostedService<IsYeriApi.Application.Services.DestekTarama.DestekTaramaService>();
// ---- accounts
builder.Services.Configure<CariOptions>(yapilandirma.GetSection(CariOptions.SectionName));
builder.Services.Configure<PortalDavetOptions>(yapilandirma.GetSection(PortalDavetOptions.SectionName));
builder.Services.Configure<FirebaseOptions>(yapilandirma.GetSection(FirebaseOptions.SectionName));
builder.Services.Configure<WnsOptions>(yapilandirma.GetSection(WnsOptions.SectionName));
builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddHttpClient();
builder.Services.AddHttpClient(FcmRoleIstemcisi.HttpClientAdi);
builder.Services.AddScoped<ICariRepository, CariRepository>();
builder.Services.AddScoped<ICariService, CariService>();
builder.Services.AddScoped<ICariAcmaRepository, CariAcmaRepository>();
builder.Services.AddScoped<ICariAcmaService, CariAcmaService>();
builder.Services.AddScoped<ICariNotRepository, CariNotRepository>();
builder.Services.AddScoped<CariNotService>();
builder.Services.AddScoped<ICariVirmanRepository, CariVirmanRepository>();
builder.Services.AddScoped<IBelgeCariTasimaRepository, BelgeCariTasimaRepository>();
builder.Services.AddScoped<IMusteriRepository, MusteriRepository>();
builder.Services.AddScoped<IPortalHesapRepository, PortalHesapRepository>();
builder.Services.AddScoped<IPortalHesapService, PortalHesapService>();
builder.Services.AddScoped<IPortalBildirimAliciRepository, PortalBildirimAliciRepository>();
builder.Services.AddScoped<IPlasiyerRepository, PlasiyerRepository>();
builder.Services.AddScoped<IPlasiyerService, PlasiyerService>();
builder.Services.AddScoped<IDeviceTokenRepository, DeviceTokenRepository>();
builder.Services.AddScoped<IEventLogRepository, EventLogRepository>();
builder.Services.AddScoped<IMesajRepository, MesajRepository>();
builder.Services.AddScoped<IMesajService, MesajService>();
builder.Services.AddScoped<IPresenceRepository, PresenceRepository>();
builder.Services.AddSingleton<IPresenceService, PresenceService>();
builder.Services.AddSingleton<FcmKanalSaglayici>();
builder.Services.AddSingleton<FcmRoleDurumu>();
builder.Services.AddScoped<FcmRoleIstemcisi>();
builder.Services.AddScoped<FirebaseNotificationService>();
builder.Services.AddScoped<WnsNotificationService>();
builder.Services.AddScoped(sp => new Lazy<FirebaseNotificationService>(sp.GetRequiredService<FirebaseNotificationService>));
builder.Services.AddScoped(sp => new Lazy<FcmRoleIstemcisi>(sp.GetRequiredService<FcmRoleIstemcisi>));
builder.Services.AddScoped<INotificationService, PushYonlendiriciService>();
builder.Services.AddScoped<KullaniciPushGonderici>();
builder.Services.AddSingleton<FirebaseIstemciAyariSaglayici>();
builder.Services.AddScoped<IBildirimRepository, BildirimRepository>();
builder.Services.AddScoped<IBildirimService, BildirimService>();
builder.Services.AddScoped<IPlasiyerBildirimRepository, PlasiyerBildirimRepository>();
builder.Services.AddScoped<IGeriBildirimRepository, GeriBildirimRepository>();
builder.Services.AddScoped<IGeriBildirimService, GeriBildirimService>();
// ---- payments
builder.Services.Configure<WebOdemeOptions>(yapilandirma.GetSection(WebOdemeOptions.SectionName));
builder.Services.Configure<PosNon3dOptions>(yapilandirma.GetSection(PosNon3dOptions.SectionName));
builder.Services.Configure<BkmBinOptions>(yapilandirma.GetSection(BkmBinOptions.SectionName));
builder.Services.AddDataProtection();
builder.Services.AddSingleton<WebOdemeKayitStore>();
builder.Services.AddScoped<IKasaRepository, KasaRepository>();
builder.Services.AddScoped<IKasaService, KasaService>();
builder.Services.AddSingleton<KasaDefteriExcelService>();
builder.Services.AddSingleton<KasaPersonelExcelService>();
builder.Services.AddSingleton(sp => new CekGorselDeposu(
    Path.Combine(sp.GetRequiredService<IHostEnvironment>().ContentRootPath, "data", "cek-gorselleri")));
builder.Services.AddScoped<ICekSenetRepository, CekSenetRepository>();
builder.Services.AddScoped<ICekSenetService, CekSenetService>();
builder.Services.AddScoped<ICekKarneRepository, CekKarneRepository>();
builder.Services.AddScoped<IBankaRepository, BankaRepository>();
builder.Services.AddScoped<IBankaService, BankaService>();
builder.Services.AddScoped<IKartTahsilatRepository, KartTahsilatRepository>();
builder.Services.AddScoped<IPosRepository, PosRepository>();
builder.Services.AddSingleton<CardEncryptionService>();
builder.Services.AddHttpClient<INestPayClient, NestPayClient>();
builder.Services.AddHttpClient<IQnbVposClient, QnbVposClient>();
builder.Services.AddHttpClient<IKuveytTurkClient, KuveytTurkClient>();
builder.Services.AddHttpClient<IAkbankPosClient, AkbankPosClient>();
builder.Services.AddScoped<IPosNon3dService, PosNon3dService>();
builder.Services.AddHttpClient(BkmBinService.HttpClientName);
builder.Services.AddScoped<IBkmBinService, BkmBinService>();
builder.Services.AddHostedService<Pos3dTimeoutSweeperService>();
builder.Services.AddHostedService<BkmBinFetcherService>();
builder.Services.AyarOkuyucuKaydet(yapilandirma, TahsilatMakbuzOptions.Oku);
builder.Services.AddScoped<ITahsilatMakbuzRepository, TahsilatMakbuzRepository>();
builder.Services.AddScoped<ITahsilatMakbuzService, TahsilatMakbuzService>();
builder.Services.AddSingleton<MakbuzPdfService>();
builder.Services.AddSingleton<PosSlipPdfService>();
builder.Services.AddScoped<IPortalKartOdemeBildirimi, PortalKartOdemeBildirimService>();
builder.Services.AddScoped<IPosService, PosService>();
builder.Services.AddHostedService<Pos3dMutabakatService>();
builder.Services.AddHostedService<MakbuzBildirimService>();
builder.Services.Configure<OdemePlaniOptions>(yapilandirma.GetSection(OdemePlaniOptions.SectionName));
builder.Services.AddScoped<IOdemePlaniRepository, OdemePlaniRepository>();
builder.Services.AddScoped<IOdemePlaniService, OdemePlaniService>();
// ---- invoices
builder.Services.AddSingleton<FaturaGibNoOnaylari>();
builder.Services.AddScoped<IFaturaGonderimRepository, FaturaGonderimRepository>();
builder.Services.AddScoped<IFaturaKuyrukRepository, FaturaKuyrukRepository>();
builder.Services.AddScoped<IFaturaGonderimService, FaturaGonderimService>();
builder.Services.AddScoped<IFaturaFisRepository, FaturaFisRepository>();
builder.Services.AddScoped<IFaturaFisYenileyici, FaturaFisYenileyici>();
builder.Services.AddScoped<IGelenBelgeRepository, GelenBelgeRepository>();
builder.Services.AddScoped<IGelenBelgeService, GelenBelgeService>();
builder.Services.AddScoped<IKdvIndirimiRepository, KdvIndirimiRepository>();
builder.Services.AddScoped<IKdvTakipRepository, KdvTakipRepository>();
builder.Services.AddScoped<IFirmaRepository, FirmaRepository>();
builder.Services.AddScoped<IFirmaService, FirmaService>();
builder.Services.Configure<FaturaBankasiOptions>(yapilandirma.GetSection(FaturaBankasiOptions.SectionName));
builder.Services.AddScoped<IFaturaRepository, FaturaRepository>();
builder.Services.AddScoped<IFaturaService, FaturaService>();
builder.Services.AddSingleton<FaturaPdfService>();
builder.Services.AddSingleton<IrsaliyePdfService>();
builder.Services.AddScoped<IEIrsaliyeGonderimRepository, EIrsaliyeGonderimRepository>();
builder.Services.AddScoped<EIrsaliyeDuraklatmaBildirici>();
builder.Services.AddHostedService<FaturaKuyrukService>();
builder.Services.AddHostedService<FaturaBaglamaService>();
builder.Services.AddHostedService<GelenBelgeOzetIsiticiService>();
builder.Services.AddHostedService<EIrsaliyeGonderimService>();
// ---- deliveries
builder.Services.AddHttpContextAccessor();
builder.Services.AddScoped<IKatalogService, KatalogService>();
builder.Services.Configure<KatalogBildirimOptions>(builder.Configuration.GetSection(KatalogBildirimOptions.SectionName));
builder.Services.AddHostedService<KatalogBildirimService>();
builder.Services.AyarOkuyucuKaydet(yapilandirma, TeklifOptions.Oku);
builder.Services.Configure<IadeFiyatlamaOptions>(yapilandirma.GetSection(IadeFiyatlamaOptions.SectionName));
builder.Services.Configure<AliasSenkronOptions>(yapilandirma.GetSection(AliasSenkronOptions.SectionName));
builder.Services.AddScoped<ITeklifRepository, TeklifRepository>();
builder.Services.AddScoped<ITeklifService, TeklifService>();
builder.Services.AddSingleton<TeklifPdfService>();
builder.Services.AddScoped<IPortalSiparisBildirimi, PortalSiparisBildirimService>();
builder.Services.AddScoped<ISiparisAksiyonRepository, SiparisAksiyonRepository>();
builder.Services.AddScoped<ISiparisAksiyonService, SiparisAksiyonService>();
builder.Services.AddScoped<IMusteriSiparisIptalService, MusteriSiparisIptalService>();
builder.Services.AddScoped<IBekleyenSiparisRepository, BekleyenSiparisRepository>();
builder.Services.AddScoped<IBekleyenSiparisService, BekleyenSiparisService>();
builder.Services.AddScoped<IMuadilRepository, MuadilRepository>();
builder.Services.AddScoped<IIrsaliyeFiyatlamaRepository, IrsaliyeFiyatlamaRepository>();
builder.Services.AddScoped<IIrsaliyeFiyatlamaService, IrsaliyeFiyatlamaService>();
builder.Services.AddSingleton<GunlukFiyatlamaPdfService>();
builder.Services.AddScoped<IIadeFiyatlamaRepository, IadeFiyatlamaRepository>();
builder.Services.AddScoped<IIadeFiyatlamaService, IadeFiyatlamaService>();
builder.Services.AddSingleton<IadeTalimatPdfService>();
builder.Services.AddSingleton<IadeSupurmeKosucusu>();
builder.Services.AddScoped<IAliasSenkronRepository, AliasSenkronRepository>();
builder.Services.AddHostedService<AliasSenkronService>();
builder.Services.AddHostedService<IadeFiyatlamaSupuruculService>();
builder.Services.AddHostedService<FiyatlamaBekleyenBildirimService>();
builder.Services.AddHostedService<MikroOnaySyncService>();
builder.Services.AddScoped<IIrsaliyeRepository, IrsaliyeRepository>();
builder.Services.AddScoped<IIrsaliyeService, IrsaliyeService>();
builder.Services.AddScoped<IAracSevkRaporRepository, AracSevkRaporRepository>();
builder.Services.AddScoped<IAracSevkRaporService, AracSevkRaporService>();
builder.Services.AddScoped<IFabrikaSiparisRepository, FabrikaSiparisRepository>();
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
builder.Services.AddHostedService<TcmbKurFetcherService>();
// ---- owner
builder.Services.Configure<PatronOptions>(yapilandirma.GetSection(PatronOptions.SectionName));
builder.Services.AddScoped<IPatronRepository, PatronRepository>();
builder.Services.AddScoped<IPatronRaporRepository, PatronRaporRepository>();
builder.Services.AddScoped<IPatronGrafikRepository, PatronGrafikRepository>();
builder.Services.AddScoped<IPatronService, PatronService>();
builder.Services.AddScoped<IPatronRaporService, PatronRaporService>();
builder.Services.AddScoped<IPatronGrafikService, PatronGrafikService>();
builder.Services.AddScoped<ICariRaporRepository, CariRaporRepository>();
builder.Services.AddSingleton<CariRaporExcelService>();
builder.Services.AddSingleton<CariRaporPdfService>();
builder.Services.AddSingleton<CariMutabakatPdfService>();
builder.Services.AddSingleton<SatisAnaliziDisaAktarmaService>();
builder.Services.AddScoped<IRaporService, RaporService>();
builder.Services.AddScoped<IPrimHesaplamaRepository, PrimHesaplamaRepository>();
// ---- end of registrations
if (DerlemeZamaniBelgeUretimi.SuAnMi()) DerlemeZamaniBelgeUretimi.UygulamaServisleriniCikar(builder.Services, typeof(Program).Assembly);

var app = builder.Build();

// ---- middlewares (core), in the order their comments imply
// The usage log sees every request, the setup wizard's too (its query string is logged as "?***").
// Terminal branches that must answer without a database, an app version header or an open suspension gate:
// the setup wizard (/kurulum, this machine only) and the key-gated licence management endpoint (/sistem/lisans).
app.UseApiKullanimLogging();
app.UseKurulumSihirbazi();
app.UseLisansYonetimUcu();
app.UseSistemAskiYonetimUcu();
app.UseStaticFiles();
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
// The licence module gate (UseLisansModulGate) reads each endpoint's ModulEtiketi: a module's groups are mapped
// under it, the module names being those of ModulOptions.
RouteGroupBuilder Modul(params string[] adlar)
{
    var grup = app.MapGroup("");
    foreach (var ad in adlar) grup.WithMetadata(new ModulEtiketi(ad));
    return grup;
}
app.MapHealthEndpoints();
app.MapAuthEndpoints();
app.MapKullaniciYonetimiEndpoints();
// ---- endpoints: setup
app.MapIstemciEndpoints();
app.MapDerinSaglikEndpoints();
app.MapGelistiriciNabizEndpoints();
app.MapGuncelleyiciTetikEndpoints();
app.MapSqlKonsoluEndpoints();
app.MapYetkiOnarimiEndpoints();
Modul("Gelistirici").MapGelistiriciEndpoints();
// ---- endpoints: accounts
Modul("Cari").MapCariEndpoints();
Modul("Cari", "CariAcma").MapCariAcmaEndpoints();
Modul("Portal").MapMusteriEndpoints();
Modul("Cari").MapCariVirmanEndpoints();
Modul("Cari").MapBelgeCariTasimaEndpoints();
Modul("Portal").MapPortalHesapEndpoints();
Modul("Plasiyer").MapPlasiyerEndpoints();
app.MapNotificationEndpoints();
app.MapPushIstemciAyariEndpoints();
Modul("Mesajlasma").MapMessagingEndpoints();
Modul("Mesajlasma").MapMessagingUploadEndpoints();
app.MapPresenceEndpoints();
app.MapDeviceTokenEndpoints();
app.MapEventEndpoints();
app.MapGeriBildirimEndpoints();
app.MapBildirimEndpoints();
// ---- endpoints: payments
Modul("Pos").MapGroup("/odeme").MapWebOdemeEndpoints();
Modul("Kasa").MapKasaEndpoints();
Modul("CekSenet").MapCekSenetEndpoints();
Modul("CekSenet").MapCekKarneEndpoints();
app.MapBankaEndpoints();
Modul("Pos").MapKartTahsilatEndpoints();
Modul("Pos").MapPosNon3dEndpoints();
Modul("Makbuz").MapTahsilatMakbuzEndpoints();
Modul("Pos").MapPosEndpoints();
Modul("Patron").MapOdemePlaniEndpoints();
// ---- endpoints: invoices
Modul("Fatura").MapFaturaEndpoints();
Modul("Fatura").MapFaturaFisEndpoints();
Modul("Fatura").MapFaturaGonderimEndpoints();
app.MapKdvIndirimiEndpoints();
Modul("Patron").MapKdvTakipEndpoints();
app.MapFirmaEndpoints();
app.MapFirmaKimligiEndpoints();
app.MapGelenBelgeEndpoints();
// ---- endpoints: deliveries
Modul("Katalog").MapKatalogEndpoints();
Modul("Teklif").MapTeklifEndpoints();
Modul("Siparis").MapSiparisAksiyonEndpoints();
Modul("Siparis").MapBekleyenSiparisEndpoints();
Modul("Stok").MapMuadilEndpoints();
Modul("Fiyatlama").MapIrsaliyeFiyatlamaEndpoints();
Modul("Irsaliye").MapIrsaliyeEndpoints();
app.MapAracSevkRaporuEndpoints();
Modul("Fiyatlama").MapIadeFiyatlamaEndpoints();
// ---- endpoints: stock
Modul("Stok", "StokAcma").MapStokAcmaEndpoints();
app.MapGroup("/api/v1").MapTcmbKurEndpoints();
Modul("Stok").MapStokEndpoints();
Modul("Stok").MapStokMaliyetEndpoints();
// ---- endpoints: owner
// MapPatronEndpoints maps the /patron/grafik and /patron report routes itself (MapPatronGrafikEndpoints, MapPatronRaporEndpoints).
Modul("Patron").MapPatronEndpoints();
Modul("Raporlar").MapRaporEndpoints();
Modul("Raporlar").MapPrimHesaplamaEndpoints();
// ---- end of endpoints

app.Run();

public partial class Program { }
