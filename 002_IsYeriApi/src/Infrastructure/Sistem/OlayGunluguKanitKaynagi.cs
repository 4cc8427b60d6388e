using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using IsYeriApi.Application.Interfaces;

namespace IsYeriApi.Infrastructure.Sistem;

/// <summary>
/// Çöküş kanıtını Windows olay günlüğünden okur: Application Error (1000) ile .NET Runtime (1026)
/// kayıtları süreç ölümünü, System günlüğündeki 6008 ve Kernel-Power 41 beklenmedik makine
/// kapanışını gösterir. Windows dışında kanıt yoktur.
/// </summary>
public sealed class OlayGunluguKanitKaynagi : ICokmeKanitKaynagi
{
    private static readonly SurecOlumKaniti Bos = new(null, null, null, null, null);

    public SurecOlumKaniti SurecKanitiBul(int pid, string exeYolu, DateTime basUtc)
    {
        if (!OperatingSystem.IsWindows())
            return Bos;
        try
        {
            DateTime? zaman = null;
            string? kod = null, modul = null, net = null;
            var exe = Path.GetFileName(exeYolu ?? "");
            foreach (var kayit in Oku("Application", "(EventID=1000 or EventID=1026)", basUtc))
            {
                using (kayit)
                {
                    var degerler = kayit.Properties.Select(p => p.Value?.ToString() ?? "").ToArray();
                    if (kayit.Id == 1000 && degerler.Length > 8
                        && int.TryParse(degerler[8].Replace("0x", "", StringComparison.OrdinalIgnoreCase), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var olenPid)
                        && olenPid == pid)
                    {
                        zaman ??= kayit.TimeCreated?.ToUniversalTime();
                        kod = degerler[6];
                        modul = degerler[3];
                    }
                    else if (kayit.Id == 1026 && degerler.Length > 0 && exe.Length > 0
                             && degerler[0].Contains(exe, StringComparison.OrdinalIgnoreCase))
                    {
                        zaman ??= kayit.TimeCreated?.ToUniversalTime();
                        net = degerler[0];
                    }
                }
            }
            return new SurecOlumKaniti(zaman, kod, modul, null, net);
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException or InvalidOperationException)
        {
            return Bos;
        }
    }

    public bool? MakineBeklenmedikKapandiMi(DateTime acilisUtc)
    {
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            // Açılıştan hemen sonra yazılan kayıtlar önceki kapanışa aittir.
            var kayitlar = Oku("System", "(EventID=6008 or EventID=41)", acilisUtc.AddMinutes(-5)).ToList();
            foreach (var k in kayitlar)
                k.Dispose();
            return kayitlar.Count > 0;
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException or InvalidOperationException)
        {
            return null;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IEnumerable<EventRecord> Oku(string gunluk, string olaylar, DateTime basUtc)
    {
        var sorgu = new EventLogQuery(gunluk, PathType.LogName,
            $"*[System[{olaylar} and TimeCreated[@SystemTime>='{basUtc.ToUniversalTime():yyyy-MM-ddTHH:mm:ss.fffZ}']]]");
        using var okuyucu = new EventLogReader(sorgu);
        for (var kayit = okuyucu.ReadEvent(); kayit is not null; kayit = okuyucu.ReadEvent())
            yield return kayit;
    }
}
