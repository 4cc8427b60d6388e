/*
 * Result records for calls to Mikro: one carries a list of sent waybill entries or an error
 * message, the other carries the outcome of a send. Each starts from a static factory and is then
 * extended through `with` copies that add a UUID, a rejection flag or trace data. Because the
 * setters are private init, only these factories and helper methods can set fields.
 */
namespace IsYeriApi.Application.Interfaces;

public sealed record MikroGonderilenIrsaliyeKaydi(
    string Uuid,
    string GibBelgeNo,
    string DurumKodu,
    string DurumAciklama,
    string ZarfId,
    string Vkn,
    string Unvan,
    string GibDurumKodu,
    string GibDurumAciklama);

public sealed record MikroGonderilenIrsaliyeSonuc
{
    public IReadOnlyList<MikroGonderilenIrsaliyeKaydi>? Belgeler { get; private init; }
    public string? HataMesaji { get; private init; }
    public MikroBelgeDurum Durum { get; private init; }
    /// <summary>
    /// Success needs both Tamam status and a non-null list, so Tamam(null!) still reports failure.
    /// </summary>
    public bool Basarili => Durum == MikroBelgeDurum.Tamam && Belgeler is not null;

    public static MikroGonderilenIrsaliyeSonuc Tamam(IReadOnlyList<MikroGonderilenIrsaliyeKaydi> b) =>
        new() { Belgeler = b, Durum = MikroBelgeDurum.Tamam };

    public static MikroGonderilenIrsaliyeSonuc Yapilandirilmamis(string mesaj) =>
        new() { Durum = MikroBelgeDurum.Yapilandirilmamis, HataMesaji = mesaj };

    public static MikroGonderilenIrsaliyeSonuc Hata(string mesaj) =>
        new() { Durum = MikroBelgeDurum.Hata, HataMesaji = mesaj };
}

public sealed record MikroEIrsaliyeGonderSonuc
{
    public MikroBelgeDurum Durum { get; private init; }
    public bool Basarili => Durum == MikroBelgeDurum.Tamam;
    public string? HataMesaji { get; private init; }
    // Mikro'nun ham hata metni aynen.
    public string? HamMikroHatasi { get; private init; }
    public string? HamYanit { get; private init; }
    public string? Uuid { get; private init; }
    public MikroEIrsaliyeGonderSonuc UuidEkle(string uuid) => this with { Uuid = uuid };

    public bool Reddedildi { get; private init; }
    /// <summary>
    /// Reddedildi becomes true unless the message contains "Daha Önce Gönderil" (case-insensitive);
    /// a null message counts as not already sent, so it is marked rejected. Durum is left
    /// unchanged.
    /// </summary>
    public MikroEIrsaliyeGonderSonuc RetOlarakIsaretle(string mikroMesaji) =>
        this with { Reddedildi = !ZatenGonderilmisMi(mikroMesaji) };
    private static bool ZatenGonderilmisMi(string mesaj) =>
        mesaj?.Contains("Daha Önce Gönderil", StringComparison.OrdinalIgnoreCase) == true;

    public int? HttpKod { get; private init; }
    public long SureMs { get; private init; }
    public string? GonderilenGovde { get; private init; }
    /// <summary>
    /// Each call overwrites all four trace fields on the copy, including with nulls.
    /// </summary>
    public MikroEIrsaliyeGonderSonuc IzleyiEkle(string? govde, string? ham, int? httpKod, long sureMs) =>
        this with { GonderilenGovde = govde, HamYanit = ham, HttpKod = httpKod, SureMs = sureMs };

    public static MikroEIrsaliyeGonderSonuc Tamam() => new() { Durum = MikroBelgeDurum.Tamam };
    public static MikroEIrsaliyeGonderSonuc Yapilandirilmamis(string mesaj) =>
        new() { Durum = MikroBelgeDurum.Yapilandirilmamis, HataMesaji = mesaj };
    /// <summary>
    /// The raw Mikro error is optional and defaults to null.
    /// </summary>
    public static MikroEIrsaliyeGonderSonuc Hata(string mesaj, string? hamMikroHatasi = null) =>
        new() { Durum = MikroBelgeDurum.Hata, HataMesaji = mesaj, HamMikroHatasi = hamMikroHatasi };
}
