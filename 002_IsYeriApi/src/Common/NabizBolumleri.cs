using System;
using System.Collections.Generic;
using System.Linq;
using IsYeriApi.Application.Options;

namespace IsYeriApi.Common;

/// <summary>
/// Nabız panosunun bölüm anahtarı sözleşmesi — panonun İÇİ.
/// </summary>
public static class NabizBolumleri
{
    /// <summary>
    /// These texts are the external section keys. The hide list in the settings matches them
    /// without regard to case, so renaming a value silently stops an existing hide entry from
    /// working.
    /// </summary>
    public const string Simdi = "simdi";
    public const string Bugun = "bugun";
    public const string Surumler = "surumler";
    public const string CokCagrilan = "cok_cagrilan";
    public const string Yavas = "yavas";
    public const string Hatalar = "hatalar";
    /// <summary>Personel cihazları.</summary>
    public const string CihazlarPersonel = "cihazlar_personel";
    /// <summary>Müşteri portal cihazları: yalnız portal modülü açıkken üretilir.</summary>
    public const string CihazlarMusteri = "cihazlar_musteri";
    /// <summary>
    /// Uygun has no module rule for this key, so it is always produced unless it is hidden.
    /// </summary>
    public const string Gunluk = "gunluk";
    /// <summary>E-irsaliye: yalnız modül açıkken üretilir.</summary>
    public const string EIrsaliye = "e_irsaliye";
    /// <summary>Zimmetli iade fiyatlama: ayar aktifken ve fiyatlama ile irsaliye modülleri açıkken üretilir.</summary>
    public const string IadeFiyatlama = "iade_fiyatlama";
    /// <summary>
    /// This key is also unconditional, and only the hide list can remove it.
    /// </summary>
    public const string ApiCokme = "api_cokme";

    /// <summary>Desteklenen tüm anahtarlar.</summary>
    public static readonly IReadOnlyList<string> Tumu =
    [
        Simdi, Bugun, Surumler, CokCagrilan, Yavas, Hatalar,
        CihazlarPersonel, CihazlarMusteri, Gunluk, EIrsaliye, IadeFiyatlama, ApiCokme,
    ];

    /// <summary>
    /// Sunucudaki AÇIK modüllerden ve ayarlardan bu instance'ın bölüm KUMESİ.
    /// MODÜL:BÖLGE — bir bölüm yalnız ilişkili modülü açıksa üretilir.
    /// </summary>
    /// <remarks><paramref name="gizle"/> (<c>APP_SISTEM_AYARLARI.NabizBolumleriGizle</c>)
    /// SON söz KURALIDIR: modül açık olsa bile o bölüm üretilmez.</remarks>
    public static NabizBolumKumesi Coz(
        IEnumerable<string> acikModuller,
        IadeFiyatlamaOptions iadeFiyatlama,
        IEnumerable<string>? gizle = null)
    {
        // Module names compare case-insensitively, so "Portal" and "portal" enable the same
        // sections. Duplicate module names collapse into one entry.
        var modul = new HashSet<string>(acikModuller, StringComparer.OrdinalIgnoreCase);
        // Hide entries are trimmed, and null or blank entries are dropped, so they never match a
        // key. Matching ignores case: for example, " Yavas " hides "yavas".
        var gizli = new HashSet<string>(
            (gizle ?? []).Select(g => g?.Trim() ?? "")
                .Where(g => g.Length > 0),
            StringComparer.OrdinalIgnoreCase);
        // The capacity is Tumu.Count because the result can never hold more keys than Tumu has.
        var secilen = new List<string>(Tumu.Count);
        // The loop walks Tumu rather than the inputs, so the output always follows Tumu's order.
        // Unknown names in either input are ignored.
        foreach (var bolum in Tumu)
        {
            // The hide list is checked before module eligibility. This makes it the final word: a
            // hidden section is skipped even when its module is open.
            if (gizli.Contains(bolum))
                continue;
            // A section joins the set only if it is not hidden and its module and settings
            // condition holds.
            if (Uygun(bolum, modul, iadeFiyatlama))
                secilen.Add(bolum);
        }
        // The list is handed over without a copy. Nothing else holds a reference to it after this
        // point, so the set cannot change later.
        return new NabizBolumKumesi(secilen);
    }

    /// <summary>
    /// The default arm returns true, so any key without an explicit rule is always eligible. A new
    /// key that needs a module must get its own arm here. For IadeFiyatlama, all three conditions
    /// must hold: the setting is active, fiyatlama is open and irsaliye is open.
    /// </summary>
    private static bool Uygun(string bolum, HashSet<string> modul, IadeFiyatlamaOptions iadeFiyatlama)
        => bolum switch
        {
            EIrsaliye => modul.Contains("irsaliye"),
            CihazlarMusteri => modul.Contains("portal"),
            IadeFiyatlama => iadeFiyatlama.Aktif
                && modul.Contains("fiyatlama") && modul.Contains("irsaliye"),
            _ => true,
        };
}

/// <summary>Bir istek/instance için kabul edilen nabız bölüm kümesi.</summary>
public sealed class NabizBolumKumesi
{
    /// <summary>
    /// The list is stored as given. Var uses the list's Contains, which matches exactly and is
    /// case-sensitive, unlike the case-insensitive matching in Coz. Callers must therefore pass the
    /// exact constant text.
    /// </summary>
    public NabizBolumKumesi(IReadOnlyList<string> anahtarlar) => Anahtarlar = anahtarlar;

    /// <summary>Kabul edilen bölüm anahtarları (NabizBolumleri.Tumu sırasında).</summary>
    public IReadOnlyList<string> Anahtarlar { get; }

    /// <summary>Bu bölüm kümeye girmiş mi?</summary>
    public bool Var(string anahtar)
        => Anahtarlar.Contains(anahtar);

    /// <summary>E-irsaliye bölümü yazılmalı mı (açık İRSALİYE modülü)?</summary>
    public bool EIrsaliye => Var(NabizBolumleri.EIrsaliye);

    /// <summary>Zimmetli iade fiyatlama dizisi yazılmalı mı?</summary>
    public bool IadeFiyatlama => Var(NabizBolumleri.IadeFiyatlama);

    /// <summary>Verilen cihaz grubunun bölümü kümede mi?</summary>
    public bool CihazGrubuVar(string grup)
        => grup switch
        {
            "personel" => Var(NabizBolumleri.CihazlarPersonel),
            "musteri" => Var(NabizBolumleri.CihazlarMusteri),
            _ => false,
        };
}
