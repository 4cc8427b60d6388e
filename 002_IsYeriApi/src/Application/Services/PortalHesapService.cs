/*
 * Manages portal login accounts for customer accounts (cari): it suggests and creates user names,
 * resets passwords, toggles activity, and maintains the extra GR centers, extra tax numbers and
 * installment caps bound to an account. Every public method checks its input and the configured
 * prefix rules first, hands the actual read or write to IPortalHesapRepository, logs the result,
 * and usually re-reads the stored list so the caller gets the state after the change. Creation and
 * suggestion share one path: CariDogrulaAsync validates the account and resolves its center, a
 * base name is built, and TaraAsync reports taken names and existing accounts. Rule failures
 * surface as ArgumentException or the domain exceptions, each carrying a short code such as
 * "srmrk_gerekli" alongside the message.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.PortalHesap;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace IsYeriApi.Application.Services
{
    /// <summary>
    /// Portal giriş hesabı yönetimi.
    /// Bu katman kuralları bilir; Mikro/SQL üzerinde gerçek işi <see cref="IPortalHesapRepository"/> yapar.
    /// </summary>
    public class PortalHesapService : IPortalHesapService
    {
        /// <summary>
        /// Center value that is rejected in CariDogrulaAsync, GrMerkezEkleAsync and SrmrkAtaAsync,
        /// always compared with DbCollation.Comparer rather than ordinal equality.
        /// </summary>
        private const string TanimsizSrmrk = "Tanımsız";
        /// <summary>
        /// Upper bound of the accepted 1..EnFazlaTaksit range for MaxTaksit in
        /// TaksitTavaniYazAsync.
        /// </summary>
        private const int EnFazlaTaksit = 9;
        /// <summary>
        /// Used only in the log text for a non-permanent cap; nothing in this class enforces the
        /// duration.
        /// </summary>
        private const int SureliTavanSaati = 24;

        private readonly IPortalHesapRepository _repository;
        private readonly IOptions<PortalDavetOptions> _options;
        private readonly ILogger<PortalHesapService> _logger;
        /// <summary>
        /// Optional; it is passed as is to MarkaOptions.Oku and CariKodOnEkleri.Oku each time a
        /// brand or prefix set is needed.
        /// </summary>
        private readonly IConfiguration? _configuration;

        public PortalHesapService(
            IPortalHesapRepository repository,
            IOptions<PortalDavetOptions> portalOptions,
            ILogger<PortalHesapService> logger,
            IConfiguration? yapilandirma = null)
        {
            _repository = repository;
            _options = portalOptions;
            _logger = logger;
            _configuration = yapilandirma;
        }

        /// <summary>
        /// Portal davet metinlerindeki marka; yapılandırmadan çözülür.
        /// </summary>
        private PortalDavetMarkasi DavetMarkasi()
            => PortalDavetMarkasi.Coz(MarkaOptions.Oku(_configuration));

        /// <summary>
        /// Cari kod ön ekleri. GR ön eki geçersizse uyarı yazılır ve GR kuralının kapalı olduğu metni kullanılır.
        /// </summary>
        private CariKodOnEkleri OnEkler()
        {
            // Prefixes are re-read from configuration on every call rather than cached in a field.
            CariKodOnEkleri onEk = CariKodOnEkleri.Oku(_configuration);
            if (onEk.GecersizGrOnek != null)
            {
                // Only a warning: the prefix set is still returned, and callers decide what to
                // reject through GrKuraliAcik and GrMi.
                AyarEksikligi.Uyar(_logger, "Cari:GrOnek", onEk.GrKuraliKapaliMesaji());
            }

            return onEk;
        }

        /// <summary>
        /// Read-only counterpart of OlusturAsync: it runs the same validation and scan but writes
        /// nothing, returning a proposed name, up to three free alternatives, warnings and the
        /// accounts the login would see.
        /// </summary>
        public async Task<PortalHesapOneriDto> OneriAsync(string cariKod, string? srmrkKodu, CancellationToken ct = default)
        {
            var (cari, srmrk) = await CariDogrulaAsync(cariKod, srmrkKodu, ct);
            // For a GR account the resolved center becomes the display name; otherwise the account
            // title is used, so the base name follows whichever is shown to the customer.
            string gorunenAd = srmrk ?? cari.CariUnvan;
            string taban = PortalKullaniciAdi.Uret(gorunenAd, cari.CariKod);
            PortalHesapTarama tarama = await _repository.TaraAsync(taban, cari.CariKod, srmrk, ct);
            // Materialized once because the free candidates are used both for the proposal and for
            // the alternatives.
            List<string> bosAdaylar = BosAdaylar(taban, cari.CariKod, tarama).ToList();

            // A personnel clash forces the last candidate even if the first is free; otherwise the
            // first free candidate wins, and if every candidate is taken the last one is proposed
            // anyway.
            string oneri = tarama.PersonelCakismasi
                ? AyirtEdiciAday(taban, cari.CariKod)
                : bosAdaylar.FirstOrDefault() ?? AyirtEdiciAday(taban, cari.CariKod);

            IReadOnlyList<PortalHesapCariDto> cariler = await GorulecekCarilerAsync(cari.CariKod, srmrk, ct);

            List<string> uyarilar = new List<string>();
            if (tarama.PersonelCakismasi)
            {
                uyarilar.Add("'" + taban + "' bir personel hesabıyla çakışıyor; ayırt edici ek önerildi.");
            }

            // Existing accounts only add a warning here; OlusturAsync is where they actually block
            // creation.
            if (tarama.BuCariyeAitHesaplar.Count > 0)
            {
                uyarilar.Add(srmrk == null
                    ? "Bu cariye ait Portal hesabı zaten var. Şifre yenilemek genellikle yeni hesap açmaktan doğrudur."
                    : "'" + srmrk + "' için Portal hesabı zaten var. Şifre yenilemek genellikle yeni hesap açmaktan doğrudur.");
            }

            // Alternatives skip the proposal itself, ordinal comparison, so with free candidates
            // [a, b, c, d] and proposal a the alternatives are [b, c, d].
            List<string> alternatifler = bosAdaylar
                .Where(a => !string.Equals(a, oneri, StringComparison.Ordinal))
                .Take(3)
                .ToList();

            return new PortalHesapOneriDto(
                cari.CariKod,
                cari.CariUnvan,
                srmrk,
                oneri,
                !string.Equals(oneri, taban, StringComparison.Ordinal),
                tarama.PersonelCakismasi,
                alternatifler,
                uyarilar,
                tarama.BuCariyeAitHesaplar,
                cariler.Count,
                cariler);
        }

        /// <summary>
        /// Creates the account: validates the account and center, fixes the base name, refuses on
        /// personnel clash or on existing accounts unless the request overrides, then stores a
        /// BCrypt hash and returns the plain password exactly once in the response and invitation
        /// text.
        /// </summary>
        public async Task<PortalHesapYanit> OlusturAsync(PortalHesapOlusturIstek istek, int acanId, string acanAd, bool unvanKuralindanMuaf, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(istek);

            var (cari, srmrk) = await CariDogrulaAsync(istek.CariKod, istek.SrmrkKodu, ct);
            string gorunenAd = srmrk ?? cari.CariUnvan;
            // A user-supplied name is checked here; an empty one falls back to the generated name.
            string taban = TabanBelirle(istek.KullaniciAdi, cari, gorunenAd, unvanKuralindanMuaf);
            PortalHesapTarama tarama = await _repository.TaraAsync(taban, cari.CariKod, srmrk, ct);

            if (tarama.PersonelCakismasi)
            {
                _logger.LogWarning("Portal hesap adı personel adıyla çakıştı — taban: {Taban}, cari: {Cari}", taban, cari.CariKod);
                // The exception carries the distinguishing candidate so the caller can offer it
                // directly.
                throw new PortalHesapAdiCakismaException(taban, AyirtEdiciAday(taban, cari.CariKod));
            }

            // Existing accounts for this account or center block creation unless
            // MevcutHesaplaraRagmenOlustur is set.
            if (tarama.BuCariyeAitHesaplar.Count > 0 && !istek.MevcutHesaplaraRagmenOlustur)
            {
                throw new PortalHesapVarException(tarama.BuCariyeAitHesaplar);
            }

            string sifre = SifreUret();
            // Only the hash with work factor 11 is passed to the repository; the plain value lives
            // only in this response.
            string sifreHash = BCrypt.Net.BCrypt.HashPassword(sifre, 11);
            // The taken-name keys from the scan are passed along, and the name used from here on
            // is the one the repository returns, not taban.
            var (id, kayitliAd) = await _repository.OlusturAsync(
                taban, cari.CariKod, gorunenAd, srmrk, sifreHash, tarama.AlinanAdAnahtarlari, acanId, acanAd, ct);

            IReadOnlyList<PortalHesapCariDto> cariler = await GorulecekCarilerAsync(cari.CariKod, srmrk, ct);

            _logger.LogInformation(
                "Portal hesabı açıldı — id: {Id}, kullaniciAdi: {Ad}, cari: {Cari}, srmrk: {Srmrk}, acan: {Acan}",
                id, kayitliAd, cari.CariKod, srmrk ?? "-", acanId);

            return new PortalHesapYanit(
                id,
                kayitliAd,
                sifre,
                cari.CariKod,
                cari.CariUnvan,
                cariler.Count,
                PortalDavetMesaji.YeniHesap(gorunenAd, kayitliAd, sifre, DavetMarkasi()),
                srmrk,
                cariler);
        }

        /// <summary>
        /// Works out which accounts the login can see: without a center the repository decides,
        /// while a GR login sees exactly one entry made of the account code and its center.
        /// </summary>
        private async Task<IReadOnlyList<PortalHesapCariDto>> GorulecekCarilerAsync(string cariKod, string? srmrk, CancellationToken ct)
        {
            if (srmrk == null)
            {
                return await _repository.GorulecekCarilerAsync(cariKod, ct);
            }

            return [new PortalHesapCariDto(cariKod, srmrk)];
        }

        public Task<PortalHesapHedef> HesapGetirAsync(int kullaniciId, CancellationToken ct = default)
            => _repository.HesapGetirAsync(kullaniciId, ct);

        public Task<IReadOnlyList<PortalHesapListeSatiri>> ListeleAsync(bool tumu, int kullaniciId, CancellationToken ct = default)
            => _repository.ListeleAsync(tumu, kullaniciId, ct);

        /// <summary>
        /// The log line is written only after the repository call returns; if that call throws,
        /// nothing is logged.
        /// </summary>
        public async Task AktiflikDegistirAsync(PortalHesapHedef hedef, bool aktif, int acanId, string acanAd, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(hedef);

            await _repository.AktiflikDegistirAsync(hedef, aktif, acanId, acanAd, ct);

            _logger.LogInformation(
                "Portal hesabı {Durum} — id: {Id}, kullaniciAdi: {Ad}, cari: {Cari}, yapan: {Yapan}",
                aktif ? "yeniden açıldı" : "pasifleştirildi", hedef.Id, hedef.KullaniciAdi, hedef.CariKod, acanId);
        }

        public Task<IReadOnlyList<PortalHesapGrMerkezDto>> GrMerkezleriListeleAsync(int kullaniciId, CancellationToken ct = default)
            => _repository.GrMerkezleriListeleAsync(kullaniciId, ct);

        /// <summary>
        /// Binds an extra GR center to an existing account, after checking in order: GR rule
        /// enabled, target account is GR, center given, not the undefined group, center exists, not
        /// the account's own primary center, and the single-center limit.
        /// </summary>
        public async Task<IReadOnlyList<PortalHesapGrMerkezDto>> GrMerkezEkleAsync(PortalHesapHedef hedef, PortalHesapGrMerkezEkleIstek istek, int acanId, string acanAd, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(hedef);
            ArgumentNullException.ThrowIfNull(istek);

            // Trimmed before any check, so " GR01 " and "GR01" are treated alike.
            string? cari = istek.CariKod?.Trim();
            CariKodOnEkleri onEk = OnEkler();
            if (!onEk.GrKuraliAcik)
            {
                throw new PortalHesapSrmrkGecersizException("gr_degil", onEk.GrKuraliKapaliMesaji());
            }

            if (string.IsNullOrEmpty(cari) || !onEk.GrMi(cari))
            {
                throw new PortalHesapSrmrkGecersizException("gr_degil", "Yalnız GR carisi bağlanabilir. Normal cariye merkez bağlamak, müşteriyi kendi hareketlerinin çoğundan mahrum bırakırdı.");
            }

            string? srmrk = istek.SrmrkKodu?.Trim();
            if (string.IsNullOrEmpty(srmrk))
            {
                throw new PortalHesapSrmrkGecersizException("srmrk_gerekli", "Müşteri (sorumluluk merkezi) seçilmelidir.");
            }

            if (DbCollation.Comparer.Equals(srmrk, TanimsizSrmrk))
            {
                throw new PortalHesapSrmrkGecersizException("srmrk_tanimsiz", "'Tanımsız' bir müşteri değil, sorumluluk merkezi girilmemiş hareketlerin toplandığı gruptur; hesap bağlanamaz.");
            }

            // The repository's resolved form of the center is used from here on instead of the raw
            // input.
            string cozulen = await _repository.SrmrkCozAsync(cari, srmrk, ct)
                ?? throw new PortalHesapSrmrkGecersizException("srmrk_bulunamadi", "Seçilen sorumluluk merkezi bu GR carisinde bulunamadı.");

            // Rejects binding the account's own primary center as an extra binding; both parts
            // must match under the database collation.
            if (DbCollation.Comparer.Equals(hedef.CariKod, cari) && DbCollation.Comparer.Equals(hedef.SrmrkKodu, cozulen))
            {
                throw new PortalHesapSrmrkGecersizException("bagli_merkez", "Bu zaten hesabın kendi müşterisi (birincil merkezi); ek bağ olarak eklenemez. Aynı kovadaki BAŞKA bir müşteriyi seçebilir ya da birincil merkezi 'sorumluluk merkezi ata' ile değiştirebilirsiniz.");
            }

            // With multiple centers disabled, any existing center in this account other than the
            // resolved one blocks the add; re-adding the same center is passed through to the
            // repository.
            if (!_options.Value.CokluGrMerkezAcik)
            {
                IReadOnlyList<string> merkezler = await KovadakiMerkezlerAsync(hedef, cari, ct);
                if (merkezler.Any(m => !DbCollation.Comparer.Equals(m, cozulen)))
                {
                    throw new PortalHesapSrmrkGecersizException("tek_merkez", "Bu hesabın bu GR carisinde zaten bir müşterisi var. Aynı hesaba ikinci müşteri bağlama özelliği henüz açık değil; şimdilik mevcut bağı kaldırıp yenisini ekleyebilirsiniz.");
                }
            }

            await _repository.GrMerkezEkleAsync(hedef, cari, cozulen, acanId, acanAd, ct);

            _logger.LogWarning(
                "Portal hesabına GR merkezi eklendi — id: {Id} ({Ad}), bağlı cari: {Bagli}, eklenen: {Cari} / {Merkez}, yapan: {Acan}",
                hedef.Id, hedef.KullaniciAdi, hedef.CariKod, cari, cozulen, acanId);

            // Returns the full binding list as stored after the write.
            return await _repository.GrMerkezleriListeleAsync(hedef.Id, ct);
        }

        /// <summary>
        /// Removes one extra center binding; null means nothing matched or the repository removed
        /// nothing, while ambiguity or a missing account code throws.
        /// </summary>
        public async Task<IReadOnlyList<PortalHesapGrMerkezDto>?> GrMerkezKaldirAsync(PortalHesapHedef hedef, string cariKod, string? srmrkKodu, int acanId, string acanAd, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(hedef);

            string? cari = cariKod?.Trim();
            if (string.IsNullOrEmpty(cari))
            {
                throw new PortalHesapSrmrkGecersizException("cari_gerekli", "Cari kodu gerekli.");
            }

            // Only bindings under the requested account code are considered.
            List<PortalHesapGrMerkezDto> baglar = (await _repository.GrMerkezleriListeleAsync(hedef.Id, ct))
                .Where(b => DbCollation.Comparer.Equals(b.CariKod, cari))
                .ToList();

            string? istenen = srmrkKodu?.Trim();
            string hedefMerkez;
            // Without a center: no binding returns null, exactly one is taken, and more than one
            // throws; for example two bindings under GR01 give the "merkez_gerekli" error with
            // count 2.
            if (string.IsNullOrEmpty(istenen))
            {
                if (baglar.Count == 0)
                {
                    return null;
                }

                if (baglar.Count > 1)
                {
                    throw new PortalHesapSrmrkGecersizException("merkez_gerekli",
                        $"Bu carideki hangi müşterinin kaldırılacağı belirtilmedi; bu GR carisinde {baglar.Count} bağlı müşteri var. Kaldırılacak müşteriyi seçin.");
                }

                hedefMerkez = baglar[0].SrmrkKodu;
            }
            else
            {
                // Matching is collation-aware, and the stored SrmrkKodu is what goes to the
                // repository rather than the caller's spelling.
                PortalHesapGrMerkezDto? bag = baglar.FirstOrDefault(b => DbCollation.Comparer.Equals(b.SrmrkKodu, istenen));
                if (bag is null)
                {
                    return null;
                }

                hedefMerkez = bag.SrmrkKodu;
            }

            // A false result from the repository also maps to null and skips the log.
            if (!await _repository.GrMerkezKaldirAsync(hedef, cari, hedefMerkez, acanId, acanAd, ct))
            {
                return null;
            }

            _logger.LogWarning(
                "Portal hesabından GR merkezi kaldırıldı — id: {Id} ({Ad}), cari: {Cari} / {Merkez}, yapan: {Acan}",
                hedef.Id, hedef.KullaniciAdi, cari, hedefMerkez, acanId);

            return await _repository.GrMerkezleriListeleAsync(hedef.Id, ct);
        }

        /// <summary>
        /// Mevcut hesabın GR merkezi kümesi (birinci müşteri + bağlılar) — tek-merkez kuralı için.
        /// </summary>
        private async Task<IReadOnlyList<string>> KovadakiMerkezlerAsync(PortalHesapHedef hedef, string cari, CancellationToken ct)
        {
            List<string> merkezler = new List<string>();
            if (DbCollation.Comparer.Equals(hedef.CariKod, cari) && !string.IsNullOrWhiteSpace(hedef.SrmrkKodu))
            {
                merkezler.Add(hedef.SrmrkKodu!);
            }

            foreach (PortalHesapGrMerkezDto b in await _repository.GrMerkezleriListeleAsync(hedef.Id, ct))
            {
                if (DbCollation.Comparer.Equals(b.CariKod, cari))
                {
                    merkezler.Add(b.SrmrkKodu);
                }
            }

            return merkezler;
        }

        public Task<IReadOnlyList<PortalHesapVergiNoDto>> VergiNolariListeleAsync(int kullaniciId, CancellationToken ct = default)
            => _repository.VergiNolariListeleAsync(kullaniciId, ct);

        /// <summary>
        /// Validates a tax number for an account and returns the active accounts carrying it;
        /// VergiNoEkleAsync reuses it before writing.
        /// </summary>
        public async Task<IReadOnlyList<PortalHesapCariDto>> VergiNoDogrulaAsync(PortalHesapHedef hedef, string vergiNo, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(hedef);

            string? vno = vergiNo?.Trim();
            if (string.IsNullOrEmpty(vno))
            {
                throw new PortalHesapSrmrkGecersizException("vkn_gerekli", "Vergi numarası gerekli.");
            }

            // Removing every occurrence of the first character leaves nothing only when all
            // characters are the same: "1111111111" becomes "" and is rejected, while "1234567890"
            // leaves "234567890" and passes.
            if (vno.Replace(vno.Substring(0, 1), string.Empty).Length == 0)
            {
                throw new PortalHesapSrmrkGecersizException("vkn_placeholder", "Bu değer bir kimlik değil (tüm haneleri aynı). Mikro'da carinin gerçek vergi/TC numarası girilmelidir.");
            }

            // GR-bound accounts are scoped by centers, so tax numbers are refused for them.
            if (OnEkler().GrMi(hedef.CariKod))
            {
                throw new PortalHesapSrmrkGecersizException("gr_hesabi", "GR carisine bağlı hesaba vergi numarası eklenemez; GR hesabının kapsamı sorumluluk merkezleriyle yönetilir.");
            }

            IReadOnlyList<PortalHesapCariDto> cariler = await _repository.VergiNoCarileriAsync(vno, ct);
            if (cariler.Count == 0)
            {
                throw new PortalHesapSrmrkGecersizException("vkn_cari_yok", "Bu vergi numarasını taşıyan aktif bir cari yok. Numarayı kontrol edin.");
            }

            return cariler;
        }

        /// <summary>
        /// Validation runs first and throws on a null target or an empty number, so the Trim on the
        /// following line is reached only with a usable value.
        /// </summary>
        public async Task<IReadOnlyList<PortalHesapVergiNoDto>> VergiNoEkleAsync(PortalHesapHedef hedef, PortalHesapVergiNoEkleIstek istek, int acanId, string acanAd, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(istek);

            IReadOnlyList<PortalHesapCariDto> cariler = await VergiNoDogrulaAsync(hedef, istek.VergiNo, ct);
            string vno = istek.VergiNo.Trim();

            // A null description stays null; otherwise it is trimmed.
            await _repository.VergiNoEkleAsync(hedef, vno, istek.Aciklama?.Trim(), acanId, acanAd, ct);

            _logger.LogWarning(
                "Portal hesabına ek vergi no bağlandı — id: {Id} ({Ad}), vkn: {Vkn}, açılan cari: {Adet}, yapan: {Acan}",
                hedef.Id, hedef.KullaniciAdi, vno, cariler.Count, acanId);

            return await _repository.VergiNolariListeleAsync(hedef.Id, ct);
        }

        /// <summary>
        /// Unbinds an extra tax number; null means the repository reported nothing removed.
        /// </summary>
        public async Task<IReadOnlyList<PortalHesapVergiNoDto>?> VergiNoKaldirAsync(PortalHesapHedef hedef, string vergiNo, int acanId, string acanAd, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(hedef);

            string? vno = vergiNo?.Trim();
            if (string.IsNullOrEmpty(vno))
            {
                throw new PortalHesapSrmrkGecersizException("vkn_gerekli", "Vergi numarası gerekli.");
            }

            if (!await _repository.VergiNoKaldirAsync(hedef, vno, acanId, acanAd, ct))
            {
                return null;
            }

            _logger.LogWarning(
                "Portal hesabından ek vergi no kaldırıldı — id: {Id} ({Ad}), vkn: {Vkn}, yapan: {Acan}",
                hedef.Id, hedef.KullaniciAdi, vno, acanId);

            return await _repository.VergiNolariListeleAsync(hedef.Id, ct);
        }

        public Task<IReadOnlyList<PortalHesapCariDto>> CarileriListeleAsync(int kullaniciId, CancellationToken ct = default)
            => _repository.CarileriListeleAsync(kullaniciId, ct);

        public Task<PortalTaksitTavaniDto> TaksitTavaniGetirAsync(int kullaniciId, CancellationToken ct = default)
            => _repository.TaksitTavaniGetirAsync(kullaniciId, ct);

        /// <summary>
        /// Sets or removes an installment cap for one bank or, with no bank code, for all banks,
        /// and returns the stored cap state afterwards.
        /// </summary>
        public async Task<PortalTaksitTavaniDto> TaksitTavaniYazAsync(PortalHesapHedef hedef, PortalTaksitTavaniYazIstek istek, int acanId, string acanAd, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(hedef);
            ArgumentNullException.ThrowIfNull(istek);

            // Blank bank codes become null, meaning all banks; others are trimmed and upper-cased.
            string? bankaKodu = string.IsNullOrWhiteSpace(istek.BankaKodu) ? null : istek.BankaKodu.Trim().ToUpperInvariant();

            // Removal writes a cap of 0 and skips every range and bank check.
            if (!istek.Tanimli)
            {
                await _repository.TaksitTavaniYazAsync(hedef, bankaKodu, false, 0, false, acanId, acanAd, ct);

                _logger.LogInformation(
                    "Portal taksit tavanı kaldırıldı — hesap: {Id} ({Ad}), kapsam: {Kapsam}, yapan: {Yapan}",
                    hedef.Id, hedef.KullaniciAdi, bankaKodu ?? "TÜM BANKALAR", acanId);

                return await _repository.TaksitTavaniGetirAsync(hedef.Id, ct);
            }

            // For example MaxTaksit 0 or 10 is rejected, while 1 through 9 pass.
            if (istek.MaxTaksit < 1 || istek.MaxTaksit > EnFazlaTaksit)
            {
                throw new PortalTaksitTavaniGecersizException("gecersiz_taksit", $"Taksit tavanı 1 ile {EnFazlaTaksit} arasında olmalı.");
            }

            // The current state is read first because it carries the selectable banks and each
            // bank's own ceiling.
            PortalTaksitTavaniDto mevcut = await _repository.TaksitTavaniGetirAsync(hedef.Id, ct);

            if (bankaKodu != null)
            {
                // Bank codes are matched ignoring case; an unknown or inactive bank is refused.
                PortalTaksitSecilebilirBankaDto? banka = mevcut.SecilebilirBankalar
                    .FirstOrDefault(b => string.Equals(b.BankaKodu, bankaKodu, StringComparison.OrdinalIgnoreCase));
                if (banka is null || !banka.Aktif)
                {
                    throw new PortalTaksitTavaniGecersizException("banka_bulunamadi", "Bu banka için tanımlı ve aktif bir POS bulunamadı.");
                }

                // The bank's own ceiling is stricter than the global range: with AcquirerTavani 6,
                // a request for 9 passes the 1..9 check but fails here.
                if (istek.MaxTaksit > banka.AcquirerTavani)
                {
                    throw new PortalTaksitTavaniGecersizException("banka_tavani_asildi", $"{banka.BankaAdi} POS'u en fazla {banka.AcquirerTavani} taksite izin veriyor.");
                }
            }

            await _repository.TaksitTavaniYazAsync(hedef, bankaKodu, true, istek.MaxTaksit, istek.Suresiz, acanId, acanAd, ct);

            _logger.LogInformation(
                "Portal taksit tavanı yazıldı — hesap: {Id} ({Ad}), kapsam: {Kapsam}, tavan: {Tavan}, süre: {Sure}, yapan: {Yapan}",
                hedef.Id, hedef.KullaniciAdi, bankaKodu ?? "TÜM BANKALAR", istek.MaxTaksit,
                istek.Suresiz ? "süresiz" : $"{SureliTavanSaati} saat", acanId);

            return await _repository.TaksitTavaniGetirAsync(hedef.Id, ct);
        }

        /// <summary>
        /// Replaces the password with a newly generated one and returns it in plain form with a
        /// fresh invitation text; the display name, user name and center come from the target as
        /// stored, not from a new validation.
        /// </summary>
        public async Task<PortalHesapYanit> SifreYenileAsync(PortalHesapHedef hedef, int acanId, string acanAd, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(hedef);

            string sifre = SifreUret();
            string sifreHash = BCrypt.Net.BCrypt.HashPassword(sifre, 11);
            await _repository.SifreYenileAsync(hedef, sifreHash, acanId, acanAd, ct);

            // The visible-account list is rebuilt so the response matches what OlusturAsync
            // returns.
            IReadOnlyList<PortalHesapCariDto> cariler = await GorulecekCarilerAsync(hedef.CariKod, hedef.SrmrkKodu, ct);

            _logger.LogInformation(
                "Portal şifresi yenilendi — id: {Id}, kullaniciAdi: {Ad}, acan: {Acan}",
                hedef.Id, hedef.KullaniciAdi, acanId);

            return new PortalHesapYanit(
                hedef.Id,
                hedef.KullaniciAdi,
                sifre,
                hedef.CariKod,
                hedef.CariUnvan,
                cariler.Count,
                PortalDavetMesaji.SifreYenilendi(hedef.GorunenAd, hedef.KullaniciAdi, sifre, DavetMarkasi()),
                hedef.SrmrkKodu,
                cariler);
        }

        /// <summary>
        /// Changes the primary center of a GR-bound account, running the same prefix, emptiness,
        /// undefined-group and existence checks as GrMerkezEkleAsync.
        /// </summary>
        public async Task<PortalHesapSrmrkYanit> SrmrkAtaAsync(PortalHesapHedef hedef, PortalHesapSrmrkYazIstek istek, int acanId, string acanAd, CancellationToken ct = default)
        {
            CariKodOnEkleri onEk = OnEkler();
            if (!onEk.GrKuraliAcik)
            {
                throw new PortalHesapSrmrkGecersizException("gr_degil", onEk.GrKuraliKapaliMesaji());
            }

            if (!onEk.GrMi(hedef.CariKod))
            {
                throw new PortalHesapSrmrkGecersizException("gr_degil", "Sorumluluk merkezi yalnız GR carisine bağlı hesaplarda tanımlanır.");
            }

            string? srmrk = istek.SrmrkKodu?.Trim();
            if (string.IsNullOrEmpty(srmrk))
            {
                throw new PortalHesapSrmrkGecersizException("srmrk_gerekli", "Müşteri (sorumluluk merkezi) seçilmelidir.");
            }

            if (DbCollation.Comparer.Equals(srmrk, TanimsizSrmrk))
            {
                throw new PortalHesapSrmrkGecersizException("srmrk_tanimsiz", "'Tanımsız' bir müşteri değil, sorumluluk merkezi girilmemiş hareketlerin toplandığı gruptur; hesap bağlanamaz.");
            }

            string cozulen = await _repository.SrmrkCozAsync(hedef.CariKod, srmrk, ct)
                ?? throw new PortalHesapSrmrkGecersizException("srmrk_bulunamadi", "Seçilen sorumluluk merkezi bu GR carisinde bulunamadı.");

            // An unchanged center returns at once, without a scan, write or log line.
            if (DbCollation.Comparer.Equals(hedef.SrmrkKodu, cozulen))
            {
                return new PortalHesapSrmrkYanit(hedef.Id, hedef.KullaniciAdi, hedef.CariKod, hedef.CariUnvan, cozulen);
            }

            // Scanned with the account's current user name; the account itself is filtered out so
            // it never counts as a conflicting account.
            PortalHesapTarama tarama = await _repository.TaraAsync(hedef.KullaniciAdi, hedef.CariKod, cozulen, ct);
            List<PortalHesapOzetDto> digerHesaplar = tarama.BuCariyeAitHesaplar
                .Where(h => h.Id != hedef.Id)
                .ToList();

            if (digerHesaplar.Count > 0 && !istek.MevcutHesaplaraRagmen)
            {
                throw new PortalHesapVarException(digerHesaplar);
            }

            // The GR prefix is passed so the repository gets the current configured value along
            // with the new center.
            await _repository.SrmrkYazAsync(hedef, cozulen, onEk.GrOnek, acanId, acanAd, ct);

            _logger.LogWarning(
                "Portal hesabına sorumluluk merkezi atandı — id: {Id} ({Ad}), cari: {Cari}, {Eski} -> {Yeni}, açık oturumlar iptal edildi, yapan: {Acan}",
                hedef.Id, hedef.KullaniciAdi, hedef.CariKod, hedef.SrmrkKodu ?? "(merkezsiz)", cozulen, acanId);

            return new PortalHesapSrmrkYanit(hedef.Id, hedef.KullaniciAdi, hedef.CariKod, hedef.CariUnvan, cozulen);
        }

        /// <summary>
        /// Portal'a giriş açılacak carinin müşteri/GR kuralını denetler. GR carisi değilse merkez <c>null</c> döner.
        /// </summary>
        private async Task<(CariHesapAcmaBilgisi Cari, string? Srmrk)> CariDogrulaAsync(string cariKod, string? srmrkKodu, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(cariKod))
            {
                throw new ArgumentException("Cari kodu gerekli.");
            }

            string kod = cariKod.Trim();
            CariKodOnEkleri onEk = OnEkler();
            if (!onEk.MusteriKoduMu(kod))
            {
                throw new ArgumentException("Portal hesabı yalnız müşteri (" + onEk.MusteriKodOnEki + ") carileri için açılabilir.");
            }

            bool grMi = onEk.GrMi(kod);
            // A blank center is treated as none, so " " behaves like null.
            string? istenenSrmrk = string.IsNullOrWhiteSpace(srmrkKodu) ? null : srmrkKodu.Trim();

            if (!onEk.GrKuraliAcik && istenenSrmrk != null)
            {
                throw new ArgumentException(onEk.GrKuraliKapaliMesaji());
            }

            if (onEk.GrAraligiAyrilmisMi(kod))
            {
                throw new ArgumentException(onEk.GrAraligiAyrilmisMesaji(kod));
            }

            if (!grMi && istenenSrmrk != null)
            {
                throw new ArgumentException("Sorumluluk merkezi yalnız GR carilerinde seçilir; bu cari GR değil.");
            }

            if (grMi && istenenSrmrk == null)
            {
                throw new ArgumentException("GR carisinde hesap açmak için sorumluluk merkezi (müşteri) seçilmelidir.");
            }

            CariHesapAcmaBilgisi cari = await _repository.CariBilgisiAsync(kod, ct)
                ?? throw new ArgumentException("Cari bulunamadı.");

            if (cari.Iptal || cari.Gizli)
            {
                throw new ArgumentException("İptal edilmiş veya gizlenmiş cariye Portal hesabı açılamaz.");
            }

            // Non-GR accounts stop here and never reach center resolution.
            if (!grMi)
            {
                return (cari, null);
            }

            if (DbCollation.Comparer.Equals(istenenSrmrk, TanimsizSrmrk))
            {
                throw new ArgumentException("'Tanımsız' bir müşteri değil, sorumluluk merkezi girilmemiş hareketlerin toplandığı gruptur; hesap bağlanamaz.");
            }

            // The non-null assertion holds because a GR account without a center was already
            // rejected above.
            string cozulen = await _repository.SrmrkCozAsync(cari.CariKod, istenenSrmrk!, ct)
                ?? throw new ArgumentException("Seçilen sorumluluk merkezi bu GR carisinde bulunamadı.");

            return (cari, cozulen);
        }

        /// <summary>
        /// Chooses the base name for creation: blank input yields the generated name, otherwise the
        /// input must normalize, pass Gecerli, and match the display name unless the caller is
        /// exempt from that rule.
        /// </summary>
        private string TabanBelirle(string? istenenAd, CariHesapAcmaBilgisi cari, string gorunenAd, bool unvanKuralindanMuaf)
        {
            if (string.IsNullOrWhiteSpace(istenenAd))
            {
                return PortalKullaniciAdi.Uret(gorunenAd, cari.CariKod);
            }

            string ad = PortalKullaniciAdi.Normalize(istenenAd) ?? throw new ArgumentException("Kullanıcı adı geçersiz.");
            if (!PortalKullaniciAdi.Gecerli(ad))
            {
                throw new ArgumentException("Kullanıcı adı 3-40 karakter olmalı ve kullanılamayan bir ad olmamalı.");
            }

            if (!unvanKuralindanMuaf && !PortalKullaniciAdi.UnvanlaUyumlu(ad, gorunenAd))
            {
                // The exception carries the generated name as the suggested replacement.
                throw new PortalHesapAdUyumsuzException(PortalKullaniciAdi.Uret(gorunenAd, cari.CariKod));
            }

            return ad;
        }

        /// <summary>
        /// Lazily filters the candidate list by comparison key, so a name differing from a taken
        /// one only in ways the key ignores still counts as taken.
        /// </summary>
        private static IEnumerable<string> BosAdaylar(string taban, string cariKod, PortalHesapTarama tarama)
            => PortalKullaniciAdi.Adaylar(taban, cariKod)
                .Where(a => !tarama.AlinanAdAnahtarlari.Contains(PortalKullaniciAdi.KarsilastirmaAnahtari(a)));

        /// <summary>
        /// The last candidate is used as the distinguishing name both on personnel clash and when
        /// no candidate is free.
        /// </summary>
        private static string AyirtEdiciAday(string taban, string cariKod)
            => PortalKullaniciAdi.Adaylar(taban, cariKod).Last();

        /// <summary>
        /// Şifre üretiminde reddedilen zayıf altı haneli kalıplar.
        /// </summary>
        private static readonly IReadOnlySet<string> ZayifSifreler = new HashSet<string>(StringComparer.Ordinal)
        {
            "000000","111111","222222","333333","444444","555555","666666","777777","888888","999999",
            "123456","654321","012345","543210","121212","112233",
        };

        /// <summary>
        /// Draws up to ten uniform values from 0..999999, formatted to six digits with leading
        /// zeros (42 becomes "000042"), and returns the first one not in ZayifSifreler.
        /// </summary>
        private static string SifreUret()
        {
            for (int i = 0; i < 10; i++)
            {
                string aday = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
                if (!ZayifSifreler.Contains(aday))
                {
                    return aday;
                }
            }

            // After ten rejected draws the range starts at 100000, so the value has six digits
            // without padding and is not checked against the weak list.
            return RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString("D6", System.Globalization.CultureInfo.InvariantCulture); // 10 hata: 6 haneli şart.
        }
    }
}
