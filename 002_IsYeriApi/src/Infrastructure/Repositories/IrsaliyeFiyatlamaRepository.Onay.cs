/*
 * Approves an invoice's pricing, and for stock invoices also writes the prices to Mikro, recording
 * state in the APP_IRSALIYE_* tables. OnaylaAsync validates the request and resolves the document,
 * then checks scope and reads the current Mikro lines. The request must cover exactly the
 * invoice's lines, and the base values the client saw must still match Mikro. It then computes
 * each line's net and VAT and runs one transaction of batches: an opening batch (initial-price
 * capture, header upsert as GONDERILDI, removal of stale line rows), chunked line batches, and a
 * closing header/log/revision batch. MasrafOnaylaAsync approves stockless expense invoices by
 * writing only the header and a log row, using the Mikro total.
 */
using System.Globalization;
using System.Text;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Irsaliye;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories
{
    public partial class IrsaliyeFiyatlamaRepository : IIrsaliyeFiyatlamaRepository
    {
        /// <summary>
        /// All request-level checks (non-empty lines, non-blank seri and cari, a Mikro user
        /// mapping) throw before any connection is opened.
        /// </summary>
        public async Task<FiyatlamaIslemYanit> OnaylaAsync(FiyatlaRequest req, short? mikroKulNo,
            int kullaniciId, string kullaniciAdi, bool tamErisim, string? temsilciKodlari)
        {
            if (req.Satirlar == null || req.Satirlar.Count == 0) throw new GecersizIrsaliyeException("Onaylanacak satır yok.");
            string seri = (req.Seri ?? "").Trim();
            string cari = (req.CariKod ?? "").Trim();
            if (seri.Length == 0 || cari.Length == 0) throw new GecersizIrsaliyeException("Geçersiz fatura anahtarı.");
            // Only the date part is used to resolve the document, so a time-of-day sent by the
            // client has no effect.
            var t = req.Tarih.Date;
            if (mikroKulNo == null) throw new YetkiYokException("Mikro kullanıcı eşleşmeniz yok; fiyat yazamazsınız. Beyaz kağıdı görüntüleyebilirsiniz.");

            await using var conn = await _factory.CreateOpenConnectionAsync();

            var belge = await BelgeCozAsync(conn, seri, req.Sira, cari, t, false);
            // A document flagged Efr is rejected the same way as a missing one; MasrafOnaylaAsync
            // does not make this Efr check.
            if (belge == null || belge.Efr) throw new GecersizIrsaliyeException("Fatura bulunamadı veya gönderilmiş.");
            var (satici, srmrk, cariUnvan) = await BaslikBilgiAsync(conn, belge);
            ScopeKontrol(tamErisim, temsilciKodlari, satici);
            // A non-null hata aborts before any write; tevkifatVar is kept for the closing batch's
            // ChaToplamSqlEkle call.
            var (hata, tevkifatVar) = await FiyatTevkifatSorunuAsync(conn, belge);
            if (hata != null) throw new GecersizIrsaliyeException(hata);

            var mikro = await SatirlariOkuAsync(conn, belge, null);
            if (mikro.Count == 0) throw new GecersizIrsaliyeException("Fatura satırı yok.");
            EkIskontoKontrol(mikro);
            // The 500 limit counts request entries, including duplicate guids, and is checked only
            // after the Mikro lines have been read.
            if (req.Satirlar.Count > 500)
                throw new GecersizIrsaliyeException($"Fatura çok fazla kalem içeriyor ({req.Satirlar.Count}); tek seferde en fazla {500} kalem yazılabilir.");

            // Çapraz yetki: her satır bu faturaya ait olmalı; yarım liste de kabul değil — faturanın
            // her satırı istekte olmalı.
            var mikroMap = mikro.ToDictionary(m => m.SthGuid);
            // Keyed by line guid, so a guid repeated in the request keeps only its last entry.
            var gelen = new Dictionary<Guid, FiyatlaSatirGirdi>();
            foreach (var s in req.Satirlar)
            {
                // One unparseable guid rejects the whole request rather than skipping the line.
                if (!Guid.TryParse(s.SthGuid, out var g)) throw new GecersizIrsaliyeException("Satır kimliği (sthGuid) eksik — uygulamayı güncelleyin.");
                if (!mikroMap.ContainsKey(g)) throw new GecersizIrsaliyeException($"Satır {g} bu faturada yok.");
                gelen[g] = s;
            }
            // Together with the check above this enforces set equality: e.g. a three-line invoice
            // with only two lines in the request fails here with MikroDegistiException.
            if (mikro.Any(m => !gelen.ContainsKey(m.SthGuid)))
                throw new MikroDegistiException("Faturanın satırları Mikro'da değişmiş (kalem eklenmiş ya da çıkarılmış). Kağıt yenilendi, fiyatları kontrol edin.");

            // Compares the Taban values the client loaded (price rounded with R2, discounts with
            // R4, plus quantity) against Mikro's current price and the discount percentages
            // derived from its discount amounts; any difference means Mikro changed after the page
            // was opened.
            var stageMikroDegisti = mikro.Where(m =>
            {
                var g = gelen[m.SthGuid];
                var (ei1, ei2, ei3) = Isk123Yuzde(m.BFiyat, m.Miktar, m.IskTutar);
                return MiktarDegisti(g.TabanMiktar, m.Miktar)
                    || Degisti(R2(g.TabanBirimFiyat), R4(g.TabanIsk1Yuzde), R4(g.TabanIsk2Yuzde), R4(g.TabanIsk3Yuzde),
                        R2(m.BFiyat), ei1, ei2, ei3, g.TabanMiktar, m.Miktar, null, null);
            }).Select(m => m.Stok).ToList();
            if (stageMikroDegisti.Count > 0)
            {
                // At most three stock codes are named, e.g. five changed lines give "A, B, C ve 2
                // kalem daha".
                var kart = string.Join(", ", stageMikroDegisti.Take(3));
                if (stageMikroDegisti.Count > 3) kart += $" ve {stageMikroDegisti.Count - 3} kalem daha";
                throw new MikroDegistiException($"Bu fatura siz açtıktan sonra Mikro'da değiştirilmiş ({stageMikroDegisti.Count} kalem: {kart}). "
                    + "Hiçbir şey yazılmadı. Kağıt güncel fiyatlarla yenilendi — fiyatları yeniden girin.");
            }

            var staged = await StageOkuAsync(conn, belge);
            var ilk = await IlkFiyatOkuAsync(conn, belge);
            var vadeOverride = VadeOverrideNormalize(req.VadeOverrideGun);

            // When the record is already GONDERILDI this is a rewrite: new line rows get NULL
            // original-price columns, and no Mikro fallback baseline is used.
            var yenidenYazim = await DurumOkuAsync(conn, belge) == "GONDERILDI";
            var hesap = new List<(Guid sth, int satirNo, string stok, decimal bf, decimal i1, decimal i2, decimal i3, decimal net, decimal kdv, decimal obf, decimal oi1, decimal oi2, decimal oi3, string? ldet)>();
            var yazilacak = new Dictionary<Guid, StageSatir>();
            int degisen = 0;
            foreach (var m in mikro)
            {
                var g = gelen[m.SthGuid];
                // A negative price rejects the request, but negative discount percentages are
                // clamped to 0 (e.g. -5 becomes 0).
                if (g.BirimFiyat < 0) throw new GecersizIrsaliyeException("Birim fiyat negatif olamaz.");
                var bf = g.BirimFiyat;
                var i1 = g.Isk1Yuzde < 0 ? 0 : g.Isk1Yuzde;
                var i2 = g.Isk2Yuzde < 0 ? 0 : g.Isk2Yuzde;
                var i3 = g.Isk3Yuzde < 0 ? 0 : g.Isk3Yuzde;
                var orPct = KdvPointerHelper.OranYuzde(m.Vpntr);
                // Only the net and VAT amounts from SatirHesapla are kept; they become the row's
                // net_tutar and kdv_tutar.
                var (_, _, dt, ek) = SatirHesapla(bf, m.Miktar, new[] { i1, i2, i3 }, orPct);
                var st = staged.GetValueOrDefault(m.SthGuid);
                var (ei1, ei2, ei3) = Isk123Yuzde(m.BFiyat, m.Miktar, m.IskTutar);
                var ldet = FiyatDetay(m.BFiyat, ei1, ei2, ei3, bf, i1, i2, i3, st != null, null, null);
                // The baseline comes from captured initial prices or staged values; on a first
                // write with neither, Mikro's current price and discounts become the baseline, so
                // an untouched line is not counted as changed.
                var (kb, k1, k2, k3) = BazFiyat(m.SthGuid, ilk, st);
                if (kb == null && !yenidenYazim)
                { kb = R2(m.BFiyat); k1 = ei1; k2 = ei2; k3 = ei3; }
                // degisen counts lines whose entered values differ from that baseline and is sent
                // as @rvds.
                if (Degisti(kb, k1, k2, k3, bf, i1, i2, i3, BazMiktar(m.SthGuid, ilk), m.Miktar, BazTutar(m.SthGuid, ilk), (m.IskTutar[0], m.IskTutar[1], m.IskTutar[2])))
                    degisen++;
                hesap.Add((m.SthGuid, m.SatirNo, m.Stok, bf, i1, i2, i3, dt, ek, m.BFiyat, ei1, ei2, ei3, ldet));
                yazilacak[m.SthGuid] = new StageSatir(bf, i1, i2, i3, null, null, null, null);
            }
            // mikroToplam is stored as the header total, while odenecekToplam is what the method
            // returns.
            var (mikroToplam, odenecekToplam, satirSayisi) = MikroToplamHesapla(yazilacak, mikroMap);

            var leg = new List<(string, object?)> { ("@fat", belge.FaturaGuid), ("@seri", belge.Seri), ("@sira", belge.Sira), ("@cari", belge.Cari), ("@tarih", belge.Tarih),
                ("@cariUnvan", (object?)cariUnvan ?? DBNull.Value), ("@srm", srmrk), ("@satici", satici),
                ("@kid", kullaniciId), ("@kadi", (object?)kullaniciAdi ?? DBNull.Value), ("@rvds", degisen) };
            // sabit is the same list object as leg, so the Add calls below also extend leg.
            var sabit = leg;
            sabit.Add(("@vadeov", (object?)vadeOverride ?? DBNull.Value)); sabit.Add(("@mu", mikroKulNo.Value));
            sabit.Add(("@toplam", mikroToplam));
            // All batches share this transaction; any exception rolls back through GeriAlAsync and
            // is rethrown.
            await using var tx = (SqlTransaction)await conn.BeginTransactionAsync();
            DateTime simdi;
            try
            {
                (long fid, simdi) = await AcilisCalistirAsync(tx, new StringBuilder()
                    .AppendLine("SET XACT_ABORT ON; SET NOCOUNT ON;")
                    .AppendLine(IlkFiyatYakalaSql)
                    .AppendLine(HeaderUpsertSql("N'GONDERILDI'", true))
                    .AppendLine($"""
                        DELETE s FROM dbo.APP_IRSALIYE_FIYAT_SATIR s
                        WHERE s.fiyatlama_id = @fid
                          AND NOT EXISTS (SELECT 1 FROM dbo.STOK_HAREKETLERI sth
                                          WHERE sth.sth_Guid = s.sth_guid
                                            AND sth.sth_fat_uid IN {FaturaBacakSetSql}
                                            AND sth.sth_iptal = 0);
                        """)
                    .AppendLine("SELECT @fid AS fid, CAST(DATEADD(HOUR, 3, SYSUTCDATETIME()) AS datetime) AS simdi;").ToString(), sabit);

                // Lines are sent in chunks of ParcaSatir; with 100 and 250 lines the chunks cover
                // 0–99, 100–199 and 200–249.
                for (int bas = 0; bas < hesap.Count; bas += ParcaSatir)
                {
                    var sc = Math.Min(bas + ParcaSatir, hesap.Count);
                    var sb = new StringBuilder();
                    // Each chunk starts from a fresh copy of sabit, and parameter names carry the
                    // global index k, so names never collide across chunks.
                    var p = new List<(string, object?)>(sabit) { ("@fid", fid), ("@simdi", simdi) };
                    sb.AppendLine("SET XACT_ABORT ON; SET NOCOUNT ON;");
                    sb.AppendLine("DECLARE @yazilan int = 0;");
                    sb.AppendLine("DECLARE @now datetime = @simdi;");
                for (int k = bas; k < sc; k++)
                {
                    var r = hesap[k];
                    // The upsert is keyed on fiyatlama_id and sth_guid; the UPDATE branch never
                    // touches the orij_* columns, so originals recorded on first insert persist.
                    sb.AppendLine($"""
                        IF EXISTS (SELECT 1 FROM dbo.APP_IRSALIYE_FIYAT_SATIR WHERE fiyatlama_id=@fid AND sth_guid=@sg{k})
                            UPDATE dbo.APP_IRSALIYE_FIYAT_SATIR
                               SET satirno=@sno{k}, stok_kod=@st{k}, birim_fiyat=@bf{k}, isk1_yuzde=@i1{k}, isk2_yuzde=@i2{k}, isk3_yuzde=@i3{k},
                                   net_tutar=@net{k}, kdv_tutar=@kdv{k}, guncelleme_t=SYSUTCDATETIME()
                             WHERE fiyatlama_id=@fid AND sth_guid=@sg{k};
                        ELSE
                            INSERT INTO dbo.APP_IRSALIYE_FIYAT_SATIR
                                (fiyatlama_id, sth_guid, satirno, stok_kod, birim_fiyat, isk1_yuzde, isk2_yuzde, isk3_yuzde, net_tutar, kdv_tutar,
                                 orij_birim_fiyat, orij_isk1_yuzde, orij_isk2_yuzde, orij_isk3_yuzde, guncelleme_t)
                            VALUES (@fid, @sg{k}, @sno{k}, @st{k}, @bf{k}, @i1{k}, @i2{k}, @i3{k}, @net{k}, @kdv{k},
                                    {(yenidenYazim ? "NULL, NULL, NULL, NULL" : $"@obf{k}, @oi1{k}, @oi2{k}, @oi3{k}")}, SYSUTCDATETIME());
                        """);
                    p.Add(($"@sg{k}", r.sth));
                    p.Add(($"@sno{k}", r.satirNo));
                    p.Add(($"@st{k}", r.stok));
                    p.Add(($"@bf{k}", r.bf));
                    p.Add(($"@i1{k}", r.i1));
                    p.Add(($"@i2{k}", r.i2));
                    p.Add(($"@i3{k}", r.i3));
                    p.Add(($"@net{k}", r.net));
                    p.Add(($"@kdv{k}", r.kdv));
                    // The orij parameters are added only when the INSERT text references them,
                    // i.e. when not rewriting.
                    if (!yenidenYazim) { p.Add(($"@obf{k}", r.obf)); p.Add(($"@oi1{k}", r.oi1)); p.Add(($"@oi2{k}", r.oi2)); p.Add(($"@oi3{k}", r.oi3)); }
                    // A log row is written only for lines where FiyatDetay returned a detail
                    // string.
                    if (r.ldet != null)
                    {
                        sb.AppendLine($"INSERT INTO dbo.APP_IRSALIYE_FIYAT_LOG (fatura_guid,seri,sira,satirno,stok_kod,sth_guid,aksiyon,detay,kullanici_id,kullanici_adi)\n                            VALUES (@fat,@seri,@sira,@sno{k},@st{k},@sg{k},'onayla',@ldet{k},@kid,@kadi);");
                        p.Add(($"@ldet{k}", r.ldet));
                    }
                    MikroSatirSqlEkle(sb, p, k, r.sth, yazilacak[r.sth], mikroMap[r.sth], GercekDegisim(r.ldet));
                }
                // Each chunk must report @yazilan equal to its row count (50 for rows 200–249);
                // otherwise THROW 51000 fails the batch and the catch rolls everything back.
                sb.AppendLine($"IF @yazilan <> {sc - bas}\n                    THROW 51000, N'Fatura Mikro''da değişti (iptal edildi ya da sisteme gönderildi); yazma iptal edildi. Kağıdı yeniden açın.', 1;");
                    await BatchCalistirAsync(tx, sb.ToString(), p);
                }

                var sb2 = new StringBuilder();
                var p2 = new List<(string, object?)>(sabit) { ("@fid", fid), ("@simdi", simdi) };
                sb2.AppendLine("SET XACT_ABORT ON; SET NOCOUNT ON;");
                // The closing batch sets due date and header totals and marks the same user as
                // both approver and sender.
                VadeSqlEkle(sb2, p2, vadeOverride);
                ChaToplamSqlEkle(sb2, tevkifatVar);
                sb2.AppendLine($"""
                    UPDATE dbo.APP_IRSALIYE_FIYATLAMA
                    SET toplam_tutar=@toplam, onaylayan_id=@kid, onaylayan_adi=@kadi, onay_t=SYSUTCDATETIME(),
                        gonderen_id=@kid, gonderen_adi=@kadi, gonderim_t=SYSUTCDATETIME(), guncelleme_t=SYSUTCDATETIME()
                    WHERE id=@fid;
                    """);
                // The due-date suffix appears in the log only when an override was given.
                var op = !vadeOverride.HasValue ? ""
                    : $"; vade → {VadeMetni(vadeOverride.Value)} (cha_vade={VadeChaDegeri(vadeOverride.Value)})";
                sb2.AppendLine($"""
                    INSERT INTO dbo.APP_IRSALIYE_FIYAT_LOG (fatura_guid,seri,sira,aksiyon,detay,kullanici_id,kullanici_adi)
                    VALUES (@fat,@seri,@sira,'mikroya-yaz',@wdet,@kid,@kadi);
                    """);
                // The total is formatted with the invariant culture, so 1234.5 always logs as
                // "1234.50" whatever the server culture.
                p2.Add(("@wdet", $"onayla ile yazıldı ({satirSayisi} satır, toplam {mikroToplam.ToString("0.00", CultureInfo.InvariantCulture)}){op}; başlık toplamı da yazıldı, Mikro'da gönder"));
                sb2.AppendLine(RevizyonYazSql("onayla", "N'GONDERILDI'"));
                await BatchCalistirAsync(tx, sb2.ToString(), p2);
                await tx.CommitAsync();
            }
            catch { await GeriAlAsync(tx); throw; }

            // This runs after commit, outside the transaction, so an exception here propagates
            // without undoing the committed writes.
            await EfaturaOnayIsaretleAsync(conn, belge.FaturaGuid, mikroKulNo.Value, simdi);
            return new FiyatlamaIslemYanit { Durum = "GONDERILDI", ToplamTutar = odenecekToplam, Mesaj = "Onaylandı ve Mikro'ya yazıldı." };
        }

        /// <summary>
        /// Unlike OnaylaAsync, this path needs no Mikro user mapping and requires the invoice to
        /// have no stock lines.
        /// </summary>
        public async Task<FiyatlamaIslemYanit> MasrafOnaylaAsync(FiyatlaRequest req, int kullaniciId, string kullaniciAdi,
            bool tamErisim, string? temsilciKodlari)
        {
            string seri = (req.Seri ?? "").Trim();
            string cari = (req.CariKod ?? "").Trim();
            if (seri.Length == 0 || cari.Length == 0) throw new GecersizIrsaliyeException("Geçersiz fatura anahtarı.");
            var t = req.Tarih.Date;

            await using var conn = await _factory.CreateOpenConnectionAsync();
            // Passes true where OnaylaAsync passes false; a null result means not found.
            var belge = await BelgeCozAsync(conn, seri, req.Sira, cari, t, true)
                ?? throw new GecersizIrsaliyeException("Fatura bulunamadı.");
            var (stoksuz, toplam) = await StoksuzOzetOkuAsync(conn, belge);
            if (!stoksuz) throw new GecersizIrsaliyeException("Bu fatura stok kalemli; onay için fiyat yazan normal yolu kullanın.");
            var (satici, srmrk, cariUnvan) = await BaslikBilgiAsync(conn, belge);
            ScopeKontrol(tamErisim, temsilciKodlari, satici);

            // Onay tutarı = Mikro toplamı, istenen değil. Vade ayarı korunur, bu ekrandan değiştirilmez.
            var vadeOverride = await VadeOverrideOkuAsync(conn, belge);

            var sb = new StringBuilder();
            sb.AppendLine("SET XACT_ABORT ON; SET NOCOUNT ON;");
            sb.AppendLine(HeaderUpsertSql("N'GONDERILDI'", false));
            // Uses @fid, which the header upsert SQL declares, just as OnaylaAsync's opening batch
            // selects it afterwards.
            sb.AppendLine("UPDATE dbo.APP_IRSALIYE_FIYATLAMA\n               SET onaylayan_id=@kid, onaylayan_adi=@kadi, onay_t=SYSUTCDATETIME(),\n                   gonderen_id=@kid, gonderen_adi=@kadi, gonderim_t=SYSUTCDATETIME(),\n                   guncelleme_t=SYSUTCDATETIME()\n             WHERE id=@fid;");
            sb.AppendLine("INSERT INTO dbo.APP_IRSALIYE_FIYAT_LOG\n                (fatura_guid,seri,sira,aksiyon,detay,kullanici_id,kullanici_adi)\n            VALUES (@fat,@seri,@sira,'masraf-onay',@det,@kid,@kadi);");
            // The whole script runs as one command without an explicit transaction; XACT_ABORT
            // makes a runtime error abort the script.
            await using var cmd = new SqlCommand(sb.ToString(), conn);
            cmd.CommandTimeout = 60;
            // @fat is typed explicitly as uniqueidentifier; the rest take the types AddWithValue
            // infers from their values.
            cmd.Parameters.Add("@fat", System.Data.SqlDbType.UniqueIdentifier).Value = belge.FaturaGuid;
            cmd.Parameters.AddWithValue("@seri", belge.Seri);
            cmd.Parameters.AddWithValue("@sira", belge.Sira);
            cmd.Parameters.AddWithValue("@tarih", belge.Tarih);
            cmd.Parameters.AddWithValue("@cari", belge.Cari);
            cmd.Parameters.AddWithValue("@cariUnvan", (object?)cariUnvan ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@srm", srmrk);
            cmd.Parameters.AddWithValue("@satici", satici);
            cmd.Parameters.AddWithValue("@toplam", toplam);
            cmd.Parameters.AddWithValue("@vadeov", (object?)vadeOverride ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@kid", kullaniciId);
            cmd.Parameters.AddWithValue("@kadi", (object?)kullaniciAdi ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@det", "masraf/hizmet faturası onaylandı (Mikro'ya yazılmadı; toplam " + toplam.ToString("0.00", CultureInfo.InvariantCulture) + ")");
            await cmd.ExecuteNonQueryAsync();
            // The returned total is the Mikro total read earlier, not anything in the request.
            return new FiyatlamaIslemYanit { Durum = "GONDERILDI", ToplamTutar = toplam, Mesaj = "Masraf faturası onaylandı (Mikro'ya bir şey yazılmadı)." };
        }
    }
}
