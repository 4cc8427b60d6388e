/*
 * Wraps the outcomes of listing incoming e-documents from Mikro and of fetching a document's UBL
 * XML. Properties have private init, so values come only from the static factories, each of which
 * sets a status and either a payload or an error message. Callers test Basarili, which demands
 * both Tamam status and a usable payload.
 */
namespace IsYeriApi.Application.Interfaces
{
    /// <summary>
    /// v1.2.34: Mikro ERP — gelen e-belge kaydı.
    /// </summary>
    public sealed record MikroGelenBelgeKaydi(
        string Uuid,
        string ZarfId,
        string BelgeTipi,
        string BelgeNo,
        string BelgeTuru,
        string Vkn,
        string Unvan,
        string DurumAciklama,
        string GibDurumAciklama);

    /// <summary>
    /// v1.2.34: Mikro ERP — gelen e-belgeleri listeleme sonucu.
    /// </summary>
    public sealed record MikroGelenListeSonuc
    {
        public IReadOnlyList<MikroGelenBelgeKaydi>? Belgeler { get; private init; }
        public string? HataMesaji { get; private init; }
        public MikroBelgeDurum Durum { get; private init; } = MikroBelgeDurum.Tamam;
        /// <summary>
        /// Durum defaults to Tamam, so the null check keeps a result without a list from passing;
        /// an empty list still passes.
        /// </summary>
        public bool Basarili => Durum == MikroBelgeDurum.Tamam && Belgeler != null;

        public static MikroGelenListeSonuc Tamam(IReadOnlyList<MikroGelenBelgeKaydi> belgeler)
            => new() { Belgeler = belgeler, Durum = MikroBelgeDurum.Tamam };

        public static MikroGelenListeSonuc Yapilandirilmamis(string mesaj)
            => new() { Durum = MikroBelgeDurum.Yapilandirilmamis, HataMesaji = mesaj };

        public static MikroGelenListeSonuc Hata(string mesaj)
            => new() { Durum = MikroBelgeDurum.Hata, HataMesaji = mesaj };
    }

    /// <summary>
    /// v1.2.34: UBL XML getirme sonucu.
    /// </summary>
    public sealed record MikroXmlSonuc
    {
        public string? Xml { get; private init; }
        public byte[]? Bayt { get; private init; }
        public string? HataMesaji { get; private init; }
        public MikroBelgeDurum Durum { get; private init; } = MikroBelgeDurum.Tamam;
        /// <summary>
        /// Unlike the list result, an empty XML string fails here even with Tamam status.
        /// </summary>
        public bool Basarili => Durum == MikroBelgeDurum.Tamam && !string.IsNullOrEmpty(Xml);

        public static MikroXmlSonuc Tamam(byte[] bayt, string xml)
            => new() { Bayt = bayt, Xml = xml, Durum = MikroBelgeDurum.Tamam };

        /// <summary>
        /// Bayt is derived by UTF-8 encoding, so "&lt;a/&gt;" yields 4 bytes and "ç" yields 2.
        /// </summary>
        public static MikroXmlSonuc Tamam(string xml)
            => new() { Bayt = System.Text.Encoding.UTF8.GetBytes(xml), Xml = xml, Durum = MikroBelgeDurum.Tamam };

        public static MikroXmlSonuc Yapilandirilmamis(string mesaj)
            => new() { Durum = MikroBelgeDurum.Yapilandirilmamis, HataMesaji = mesaj };

        /// <summary>
        /// Bulunamadi lets callers tell a missing document apart from a general Hata.
        /// </summary>
        public static MikroXmlSonuc Bulunamadi(string mesaj)
            => new() { Durum = MikroBelgeDurum.Bulunamadi, HataMesaji = mesaj };

        public static MikroXmlSonuc Hata(string mesaj)
            => new() { Durum = MikroBelgeDurum.Hata, HataMesaji = mesaj };
    }
}
