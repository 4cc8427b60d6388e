/*
 * Periodically announces catalog additions and version changes with one push notification,
 * remembering what was already announced in a JSON state file under the web root. Each run loads
 * catalog stamps, reads the previous state, lets the planner sort settled catalogs into new and
 * updated, builds the title and body text, sends, and only then writes the new state. With no
 * readable state file, the run stamps the current versions without sending anything. The state
 * file name carries the current `CalismaFirmasiBaglami.Kod`, so each code keeps its own
 * announcement history.
 */
using System.Text.Json;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Gelistirici;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Holds the names to announce and the id-to-version map to persist after the run.
/// </summary>
public sealed record KatalogBildirimPlani(
	IReadOnlyList<string> YeniAdlar,
	IReadOnlyList<string> GuncellenenAdlar,
	IReadOnlyDictionary<string, string> YeniDurum)
{
	/// <summary>
	/// `YeniDurum` can still differ from the stored state when this is true, for example when a
	/// catalog has disappeared.
	/// </summary>
	public bool DuyuruYok => YeniAdlar.Count == 0 && GuncellenenAdlar.Count == 0;
}

public static class KatalogBildirimPlanlayici
{
	/// <summary>
	/// Catalogs missing from `kataloglar` drop out of the new state. Settled ones are new when
	/// there is no recorded version and updated when the recorded version differs ordinally. For
	/// example, stored {A:"1"} and settled A:"2", B:"1" give updated [A] and new [B].
	/// </summary>
	public static KatalogBildirimPlani Planla(
		IReadOnlyList<Contracts.Katalog.KatalogDamgasi> kataloglar,
		IReadOnlyDictionary<string, string> gonderilenDurum,
		DateTime simdiUtc,
		TimeSpan yerlesmeSuresi)
	{
		var yeni = new List<string>();
		var guncellendi = new List<string>();
		var yeniDurum = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		foreach (var k in kataloglar)
		{
			gonderilenDurum.TryGetValue(k.Id, out var onceki);

			if (!Yerlesti(k.SonDegisimUtc, simdiUtc, yerlesmeSuresi))
			{
				// An unsettled change keeps the old recorded version, so it is compared and
				// announced later, once it settles. If there was no record, it is left out and
				// will later count as new.
				if (onceki != null) yeniDurum[k.Id] = onceki;
				continue;
			}

			if (onceki == null) yeni.Add(k.Ad);
			else if (!string.Equals(onceki, k.Versiyon, StringComparison.Ordinal)) guncellendi.Add(k.Ad);

			yeniDurum[k.Id] = k.Versiyon;
		}

		return new KatalogBildirimPlani(yeni, guncellendi, yeniDurum);
	}

	private static bool Yerlesti(DateTime sonDegisimUtc, DateTime simdiUtc, TimeSpan yerlesmeSuresi)
	{
		var gecen = simdiUtc - sonDegisimUtc;
		// A change time in the future counts as settled. With a 10-minute period and a change at
		// 12:00, 12:05 gives 5 minutes (not settled) and 12:10 gives 10 minutes (settled).
		return gecen < TimeSpan.Zero || gecen >= yerlesmeSuresi;
	}
}

public static class KatalogBildirimMetni
{
	/// <summary>
	/// When both lists are non-empty, only counts are shown. KosAsync calls this only when
	/// `DuyuruYok` is false.
	/// </summary>
	public static (string Baslik, string Govde) Olustur(KatalogBildirimPlani plan, int adListesiSiniri)
	{
		var yeni = plan.YeniAdlar.Count;
		var guncel = plan.GuncellenenAdlar.Count;

		if (yeni > 0 && guncel > 0)
			return ("Kataloglar güncellendi",
				$"{yeni} yeni katalog eklendi, {guncel} katalog güncellendi.");

		if (yeni > 0)
			return (yeni == 1 ? "Yeni katalog" : "Yeni kataloglar",
				AdListesi(plan.YeniAdlar, adListesiSiniri) + " eklendi.");

		return (guncel == 1 ? "Katalog güncellendi" : "Kataloglar güncellendi",
			AdListesi(plan.GuncellenenAdlar, adListesiSiniri) + " güncellendi.");
	}

	// Kalabalıkta ilk birkaç ad + "ve N katalog daha".
	internal static string AdListesi(IReadOnlyList<string> adlar, int sinir)
	{
		// An empty list gives an empty string.
		if (adlar.Count == 0) return string.Empty;
		// A limit below 1 is treated as 1. With limit 2, [A,B,C,D] gives "A, B ve 2 katalog daha".
		// With limit 3, [A,B,C] gives "A, B ve C".
		var sinirli = Math.Max(1, sinir);
		if (adlar.Count <= sinirli)
			return adlar.Count == 1
				? adlar[0]
				: string.Join(", ", adlar.Take(adlar.Count - 1)) + " ve " + adlar[^1];

		return string.Join(", ", adlar.Take(sinirli)) + $" ve {adlar.Count - sinirli} katalog daha";
	}
}

public sealed class KatalogBildirimService : BackgroundService
{
	private const string DurumKlasor = "_bildirim";
	private const string DurumDosya = "gonderilen.json";
	private const string PushTipi = "katalog";
	private const string PortalHedef = "kataloglar";
	private const string SalesLink = "teknosales://ekran/kataloglar";

	/// <summary>
	/// Indented output keeps the state file readable by hand.
	/// </summary>
	private static readonly JsonSerializerOptions JsonAyari = new() { WriteIndented = true };

	private readonly IServiceProvider _services;
	private readonly IWebHostEnvironment _env;
	private readonly IOptions<KatalogBildirimOptions> _options;
	private readonly ILogger<KatalogBildirimService> _logger;

	public KatalogBildirimService(
		IServiceProvider services,
		IWebHostEnvironment env,
		IOptions<KatalogBildirimOptions> options,
		ILogger<KatalogBildirimService> logger)
	{
		_services = services;
		_env = env;
		_options = options;
		_logger = logger;
	}

	/// <summary>
	/// A disabled setting or an unresolvable target ends the service without ever running.
	/// Otherwise it runs once after the start-up delay and then once per timer tick.
	/// </summary>
	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		var ayar = _options.Value;
		if (!ayar.Enabled)
		{
			_logger.LogInformation("Katalog bildirim servisi kapalı (KatalogBildirim:Enabled=false).");
			return;
		}

		if (!UygulamaKimlikleri.HedefCozumle(ayar.HedefUygulama, out _))
		{
			_logger.LogError("Katalog bildirim servisi başlatılmadı — geçersiz hedef: {Hedef}. 'teknoportal', 'teknosatis' veya 'hepsi' olmalı.", ayar.HedefUygulama);
			return;
		}

		try
		{
			await Task.Delay(TimeSpan.FromMinutes(ayar.AcilisGecikmesiDakika), stoppingToken);
		}
		catch (OperationCanceledException) { return; }

		// The loop awaits each run before waiting for the next tick, so runs never overlap.
		using var timer = new PeriodicTimer(TimeSpan.FromMinutes(ayar.KontrolAraligiDakika));
		await FirmaTuru.HerFirmadaAsync(_services, _logger, "Katalog bildirimi", c => KosAsync(ayar, c), stoppingToken);
		try
		{
			while (await timer.WaitForNextTickAsync(stoppingToken))
				await FirmaTuru.HerFirmadaAsync(_services, _logger, "Katalog bildirimi", c => KosAsync(ayar, c), stoppingToken);
		}
		catch (OperationCanceledException) { }
	}

	/// <summary>
	/// Each run gets its own DI scope. An empty catalog list returns without touching the state
	/// file. Other exceptions are logged, so a failed run does not stop the timer loop.
	/// </summary>
	internal async Task KosAsync(KatalogBildirimOptions ayar, CancellationToken ct)
	{
		try
		{
			using var scope = _services.CreateScope();
			var katalogService = scope.ServiceProvider.GetRequiredService<IKatalogService>();
			var kataloglar = await katalogService.GetDamgalarAsync(ct);
			if (kataloglar.Count == 0) return;

			var durumYolu = DurumYolu();
			// Null covers a missing file, an unreadable file and a file without `Kataloglar`; all
			// of them take the first-run path.
			var onceki = await DurumOkuAsync(durumYolu, ct);
			var plan = KatalogBildirimPlanlayici.Planla(
				kataloglar, onceki ?? new Dictionary<string, string>(), DateTime.UtcNow,
				TimeSpan.FromMinutes(ayar.YerlesmeSuresiDakika));

			if (onceki == null)
			{
				// İlk koşu — firmada daha önce yaşanmış sürümlerle bildirim patlatma, sessiz damgala.
				await DurumYazAsync(durumYolu, plan.YeniDurum, ct);
				_logger.LogInformation("Katalog bildirimi ilk koşu: {Adet} katalog bildirim ATILMADAN damgalandı.", plan.YeniDurum.Count);
				return;
			}

			if (plan.DuyuruYok)
			{
				// Duyurulacak bir şey yoksa da durum değiştiyse durum dosyası güncellenir.
				if (DurumDegistiMi(onceki, plan.YeniDurum))
					await DurumYazAsync(durumYolu, plan.YeniDurum, ct);
				return;
			}

			var (baslik, govde) = KatalogBildirimMetni.Olustur(plan, ayar.AdListesiSiniri);
			await GonderAsync(scope, ayar, baslik, govde, ct);

			// Durum dosyası gönderimden sonra yazılır; gönderim hata fırlatırsa durum yazılmaz, sonraki koşu yeniden dener.
			await DurumYazAsync(durumYolu, plan.YeniDurum, ct);
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
		catch (Exception ex)
		{
			_logger.LogError(ex, "Katalog bildirim koşusu başarısız.");
		}
	}

	private async Task GonderAsync(IServiceScope scope, KatalogBildirimOptions ayar, string baslik, string govde, CancellationToken ct)
	{
		var notificationService = scope.ServiceProvider.GetRequiredService<INotificationService>();

		// The target was already validated in ExecuteAsync, so the bool result is not checked
		// here.
		UygulamaKimlikleri.HedefCozumle(ayar.HedefUygulama, out var kanalHedefUygulama);
		// The data payload carries the portal screen key and the app deep link.
		var cift = new Dictionary<string, string>
		{
			["hedef"] = PortalHedef,
			["link"] = SalesLink
		};

		var sonuc = await notificationService.SendToAppAsync(
			new TopluBildirimIstegi(baslik, govde, ayar.HedefUygulama, PushTipi, null, null),
			kanalHedefUygulama, cift, ct);

		// Zero devices is only logged, not thrown. The caller therefore still writes the state,
		// and these changes are not retried.
		if (sonuc.ToplamCihaz == 0)
			_logger.LogWarning("Katalog bildirimi — hedefte kayıtlı cihaz yok. hedef: {Hedef}, başlık: {Baslik}", ayar.HedefUygulama, baslik);
		else
			_logger.LogInformation("Katalog bildirimi gönderildi — cihaz: {Toplam}, başarılı: {Basarili}, başlık: {Baslik}, gövde: {Govde}",
				sonuc.ToplamCihaz, sonuc.Basarili, baslik, govde);
	}

	private string DurumYolu()
	{
		// Falls back to `ContentRootPath/wwwroot` when no web root is configured.
		var kokWwwroot = _env.WebRootPath ?? Path.Combine(_env.ContentRootPath, "wwwroot");
		// Katalog damgaları firmaya bağlı tutulur.
		// Tek firma: "kataloglar/_bildirim/gonderilen.json" (varsayılan). Çok firma: "kataloglar/_bildirim/gonderilen.{Kod}.json".
		var dosyaAdi = DurumDosya;
		var kod = CalismaFirmasiBaglami.Kod;
		if (!string.IsNullOrEmpty(kod))
		{
			// Only letters and digits of the code go into the file name, for example "AB-01"
			// becomes `gonderilen.AB01.json`. A code with none of them uses the default name.
			var temiz = new string(kod.Where(char.IsLetterOrDigit).ToArray());
			if (temiz.Length > 0)
				dosyaAdi = Path.GetFileNameWithoutExtension(DurumDosya) + "." + temiz + Path.GetExtension(DurumDosya);
		}
		return Path.Combine(kokWwwroot, PortalHedef, DurumKlasor, dosyaAdi);
	}

	private async Task<Dictionary<string, string>?> DurumOkuAsync(string yol, CancellationToken ct)
	{
		if (!File.Exists(yol)) return null;
		try
		{
			await using var akis = File.OpenRead(yol);
			var kayit = await JsonSerializer.DeserializeAsync<DurumKaydi>(akis, cancellationToken: ct);
			// The same case-insensitive comparer as the planner, so ids match regardless of case.
			return kayit?.Kataloglar == null
				? null
				: new Dictionary<string, string>(kayit.Kataloglar, StringComparer.OrdinalIgnoreCase);
		}
		catch (Exception ex)
		{
			// Treating an unreadable file as a first run means it is overwritten by a silent
			// stamp, not announced.
			_logger.LogWarning(ex, "Katalog bildirim durum dosyası okunamadı, ilk koşu gibi davranılıyor: {Yol}", yol);
			return null;
		}
	}

	private async Task DurumYazAsync(string yol, IReadOnlyDictionary<string, string> durum, CancellationToken ct)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
		// Serializing into a temporary file and then moving it over the target keeps the previous
		// state file intact if serialization fails.
		var gecici = yol + ".tmp";
		// The first field is written as 1 by every call.
		var kayit = new DurumKaydi(1, DateTime.UtcNow, new Dictionary<string, string>(durum));
		await using (var akis = File.Create(gecici))
			await JsonSerializer.SerializeAsync(akis, kayit, JsonAyari, ct);
		File.Move(gecici, yol, overwrite: true);
	}

	private static bool DurumDegistiMi(IReadOnlyDictionary<string, string> onceki, IReadOnlyDictionary<string, string> yeni)
	{
		// With equal counts, every new id must exist in the old map with an ordinally equal
		// version.
		if (onceki.Count != yeni.Count) return true;
		foreach (var (id, versiyon) in yeni)
			if (!onceki.TryGetValue(id, out var eski) || !string.Equals(eski, versiyon, StringComparison.Ordinal))
				return true;
		return false;
	}

	/// <summary>
	/// Shape of the JSON state file: a fixed number, the write time and the id-to-version map.
	/// </summary>
	private sealed record DurumKaydi(int Surum, DateTime GuncellemeUtc, Dictionary<string, string> Kataloglar);
}
