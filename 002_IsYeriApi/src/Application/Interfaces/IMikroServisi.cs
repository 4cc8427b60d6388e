
/*
 * Holds the immutable result records for Mikro-facing operations: sending an invoice, looking up a
 * recipient's taxpayer status, and fetching a document PDF. Every property has a private init, so
 * callers can only build values through each record's static factories. Each factory pairs a
 * MikroBelgeDurum with the fields that state uses. Success flags are computed from Durum plus
 * payload checks and are never stored. A finished send result can get trace data attached
 * afterwards through IzleyiEkle.
 */
namespace IsYeriApi.Application.Interfaces
{
    public sealed record MikroFaturaGonderSonuc
    {
        public MikroBelgeDurum Durum { get; private init; }
        public bool ApiKabulEtti => Durum == MikroBelgeDurum.Tamam;

        /// <summary>HTTP yanıtı HİÇ alınamadı (zaman aşımı / bağlantı reddi / DNS).</summary>
        public bool Ulasilamadi { get; private init; }

        public string Uuid { get; private init; }
        public string HataMesaji { get; private init; }
        public string HamMikroHatasi { get; private init; }
        public string MikroMesaji { get; private init; }

        // Mikro'ya ulaşıldı, hata döndü ama ham Mikro mesajı boş geldi.
        public bool BosMesajliRet => Durum == MikroBelgeDurum.Hata && !Ulasilamadi && string.IsNullOrWhiteSpace(HamMikroHatasi);

        public string HamYanit { get; private init; }
        public string GonderilenGovde { get; private init; }
        public int? HttpKod { get; private init; }
        public long SureMs { get; private init; }

        /// <summary>
        /// Uses a with-expression, so this returns a copy that keeps Durum, Uuid and the messages
        /// and adds the trace fields. The original instance is left unchanged, which lets it be
        /// chained after any factory, e.g. Hata(msg).IzleyiEkle(govde, ham, 500, 1200).
        /// </summary>
        public MikroFaturaGonderSonuc IzleyiEkle(string govde, string ham, int? httpKod, long sureMs)
            => this with { GonderilenGovde = govde, HamYanit = ham, HttpKod = httpKod, SureMs = sureMs };

        public static MikroFaturaGonderSonuc Kabul(string uuid = null)
            => new() { Durum = MikroBelgeDurum.Tamam, Uuid = uuid };
        public static MikroFaturaGonderSonuc Yapilandirilmamis(string mesaj)
            => new() { Durum = MikroBelgeDurum.Yapilandirilmamis, HataMesaji = mesaj };
        public static MikroFaturaGonderSonuc Hata(string mesaj, string hamMikroHatasi = null)
            => new() { Durum = MikroBelgeDurum.Hata, HataMesaji = mesaj, HamMikroHatasi = hamMikroHatasi };
        /// <summary>
        /// A rejection is not a separate state: Durum is Hata, so ApiKabulEtti is false. The same
        /// text goes into both HamMikroHatasi and MikroMesaji, so a blank mikroMesaji makes
        /// BosMesajliRet true.
        /// </summary>
        public static MikroFaturaGonderSonuc Red(string mesaj, string mikroMesaji)
            => new() { Durum = MikroBelgeDurum.Hata, HataMesaji = mesaj, HamMikroHatasi = mikroMesaji, MikroMesaji = mikroMesaji };
        /// <summary>
        /// This is the only factory that sets Ulasilamadi.
        /// </summary>
        public static MikroFaturaGonderSonuc TasimaHatasi(string mesaj, string detay = null)
            => new() { Durum = MikroBelgeDurum.Hata, HataMesaji = mesaj, HamMikroHatasi = detay, Ulasilamadi = true };
    }

    public sealed record MikroMukellefSonuc
    {
        public MikroMukellefBilgisi Bilgi { get; private init; }
        public string HataMesaji { get; private init; }
        public MikroBelgeDurum Durum { get; private init; }
        public string HamMikroHatasi { get; private init; }

        /// <summary>
        /// Both checks are needed: Tamam(null) gives Durum Tamam but Basarili false.
        /// </summary>
        public bool Basarili => Durum == MikroBelgeDurum.Tamam && Bilgi != null;
        public static MikroMukellefSonuc Tamam(MikroMukellefBilgisi bilgi)
            => new() { Bilgi = bilgi, Durum = MikroBelgeDurum.Tamam };
        public static MikroMukellefSonuc Yapilandirilmamis(string mesaj)
            => new() { Durum = MikroBelgeDurum.Yapilandirilmamis, HataMesaji = mesaj };
        public static MikroMukellefSonuc Hata(string mesaj, string hamMikroHatasi = null)
            => new() { Durum = MikroBelgeDurum.Hata, HataMesaji = mesaj, HamMikroHatasi = hamMikroHatasi };
    }

    /// <summary>Bir alıcının e-Fatura / e-Arsiv / e-Irsaliye / kamu mükellefiyeti.</summary>
    public sealed record MikroMukellefBilgisi(
        bool EFatura,                    // e-Fatura mükellefi
        bool EArsiv,                     // e-Arsiv mükellefi
        bool EIrsaliye,                  // e-Irsaliye mükellefi
        bool EKamuKurumu,                // kamu kurumu e-mükellefi
        IReadOnlyList<string> EFaturaAliaslar,
        IReadOnlyList<string> EIrsaliyeAliaslar);

    public sealed record MikroBelgeSonuc
    {
        public byte[] Pdf { get; private init; }
        public string HataMesaji { get; private init; }
        public MikroBelgeDurum Durum { get; private init; }
        /// <summary>
        /// An empty array fails this check, so Tamam(new byte[0]) reports Basarili false even
        /// though Durum is Tamam.
        /// </summary>
        public bool Basarili => Durum == MikroBelgeDurum.Tamam && Pdf is { Length: > 0 };
        public static MikroBelgeSonuc Tamam(byte[] pdf)
            => new() { Pdf = pdf, Durum = MikroBelgeDurum.Tamam };
        public static MikroBelgeSonuc Yapilandirilmamis(string mesaj)
            => new() { Durum = MikroBelgeDurum.Yapilandirilmamis, HataMesaji = mesaj };
        /// <summary>
        /// Not found gets its own Durum, separate from Hata, so callers can tell a missing document
        /// apart from a failed call.
        /// </summary>
        public static MikroBelgeSonuc Bulunamadi(string mesaj)
            => new() { Durum = MikroBelgeDurum.Bulunamadi, HataMesaji = mesaj };
        public static MikroBelgeSonuc Hata(string mesaj)
            => new() { Durum = MikroBelgeDurum.Hata, HataMesaji = mesaj };
    }
}
