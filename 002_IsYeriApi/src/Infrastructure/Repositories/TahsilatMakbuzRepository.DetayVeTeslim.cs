/*
 * Reads and updates collection receipt rows in dbo.APP_TAHSILAT_MAKBUZ, where one document is the
 * set of rows sharing cha_seri, cha_sira, durum and kapatma_id. ListAsync groups matching rows
 * into one summary per document and pages the groups. GetAsync expands a single row id back into
 * every row of its document. TeslimIsaretleAsync marks or clears delivery on the KESILDI rows of
 * that document in one locked transaction. The two ByEvrak lookups pick one representative row of
 * a document, preferring KESILDI over MIKRODA_YOK and then the newest id; each method opens its
 * own connection from factory, so calls share no state.
 */
using System.Data;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Pos;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>Tahsilat makbuz sicilinin (APP_TAHSILAT_MAKBUZ) SQL implementasyonu.</summary>
public sealed partial class TahsilatMakbuzRepository : ITahsilatMakbuzRepository
{
    /// <summary>Liste: filtrelere uyan kayıtları evrak bazında GRUPLA (cha_seri+cha_sira+durum+kapatma_id)
    /// ve grup başına bir satır dön. Grubun tutarı = kalemlerin SUM(tutar)'ı; tip bazında adet ve
    /// tutarlar ayrıca döner. Deterministik sıra + id ile stabil sayfalama.
    /// Tip filtresi HAVING ile uygulanır: grubun en az bir kalemi seçili tiplerden olmalı.</summary>
    public async Task<(int Toplam, IReadOnlyList<TahsilatMakbuzOzetDto> Sayfa)> ListAsync(
        TahsilatMakbuzFiltre filtre, int sayfa, int sayfaBoyut, CancellationToken ct = default)
    {
        // Page numbers below 1 are treated as page 1, and page sizes are held to 1..200, so a
        // requested size of 0 returns one group and a size of 500 returns 200.
        sayfa = Math.Max(1, sayfa);
        sayfaBoyut = Math.Clamp(sayfaBoyut, 1, 200);
        // Starting with the always-true 1=1 lets every optional filter below append itself as "
        // AND ..." without tracking whether it is the first condition.
        var where = new System.Text.StringBuilder("WHERE 1=1");
        var having = new System.Text.StringBuilder();

        using var conn = await factory.CreateOpenConnectionAsync(ct);
        // The command is created before the filters so each filter can add its parameters as it
        // appends its SQL text; only generated parameter names, never filter values, go into the
        // text.
        using var cmd = new SqlCommand { Connection = conn, CommandTimeout = 60 };

        // With no status filter, both KESILDI and MIKRODA_YOK rows are listed.
        if (string.IsNullOrWhiteSpace(filtre.Durum))
            where.Append(" AND durum IN (N'KESILDI', N'MIKRODA_YOK')");
        else
        {
            where.Append(" AND durum = @durum");
            cmd.Parameters.AddWithValue("@durum", filtre.Durum);
        }

        IReadOnlyList<int>? tipler = filtre.Tipler;
        if (tipler is { Count: > 0 })
        {
            // One parameter name per requested type, e.g. types [1, 2] give "@tip0, @tip1".
            var tipPs = tipler.Select((_, i) => $"@tip{i}").ToList();
            // The condition counts matching rows inside each group, so a mixed cheque-and-bond
            // document passes a filter on type 2 alone while still reporting its full total and
            // every per-type amount.
            having.Append($" HAVING SUM(CASE WHEN makbuz_tip IN ({string.Join(", ", tipPs)}) THEN 1 ELSE 0 END) > 0");
            for (var i = 0; i < tipler.Count; i++) cmd.Parameters.AddWithValue(tipPs[i], tipler[i]);
        }

        // Teslim durumu süzgeci: nakit tahsilatlar (tip 0) bu süzgeçle elenmez.
        if (filtre.TeslimDurumlari is { Count: > 0 })
        {
            // Applied in WHERE rather than HAVING, so it removes individual non-cash rows whose
            // delivery state is not listed, and the group's sums then cover only the remaining
            // rows.
            var ps = filtre.TeslimDurumlari.Select((_, i) => $"@teslim{i}").ToList();
            var tok = string.Join(", ", ps);
            where.Append($" AND (makbuz_tip = 0 OR teslim_durumu IN ({tok}))");
            for (var i = 0; i < filtre.TeslimDurumlari.Count; i++) cmd.Parameters.AddWithValue(ps[i], filtre.TeslimDurumlari[i]);
        }

        if (!string.IsNullOrWhiteSpace(filtre.CariKod)) { where.Append(" AND cari_kod = @cari"); cmd.Parameters.AddWithValue("@cari", filtre.CariKod!); }
        // Start is inclusive and end is exclusive, so one whole day is given as that day's
        // midnight up to the next day's midnight.
        if (filtre.Baslangic is { } bas) { where.Append(" AND olusturma_t >= @bas"); cmd.Parameters.AddWithValue("@bas", bas); }
        if (filtre.Bitis is { } bit) { where.Append(" AND olusturma_t < @bit"); cmd.Parameters.AddWithValue("@bit", bit); }

        // Satıcı süzgeci: kullanıcının kendi kayıtları + satıcı kodu listedeki kodlardan biri olan kayıtlar.
        var saticiKodlari = (filtre.SaticiKodlari ?? string.Empty)
            .Split(',')
            .Select(k => k.Trim())
            .Where(k => k.Length > 0)
            .ToList();
        // The code list is split on commas and blank entries are dropped, e.g. "A, ,B" gives A and
        // B. It takes effect only together with OlusturanId; then a row passes if that user
        // created it or its satici_kodu matches a listed code under Turkish_CI_AI, which ignores
        // case and accents.
        if (saticiKodlari.Count > 0 && filtre.OlusturanId is { } mudurId)
        {
            var ps = saticiKodlari.Select((_, i) => $"@satici{i}").ToList();
            where.Append(" AND (olusturan_id = @mudurId OR (satici_kodu IS NOT NULL AND satici_kodu COLLATE Turkish_CI_AI IN (")
                .Append(string.Join(", ", ps.Select(p => p + " COLLATE Turkish_CI_AI")))
                .Append(")))");
            cmd.Parameters.AddWithValue("@mudurId", mudurId);
            for (var i = 0; i < saticiKodlari.Count; i++) cmd.Parameters.AddWithValue(ps[i], saticiKodlari[i]);
        }
        else if (filtre.OlusturanId is { } olusturanId)
        {
            // Kasiyerin pazarlamacı seçimi yoksa: yalnız kendi yaptığı tahsilatları görür.
            where.Append(" AND olusturan_id = @olusturanId");
            cmd.Parameters.AddWithValue("@olusturanId", olusturanId);
        }

        // Each group is one document, and because kapatma_id is a group key, the same seri and
        // sira in two closing periods appear as two rows. Columns that can differ inside a group
        // are reduced with MIN, MAX or SUM, so id is the lowest row id and makbuz_tip the lowest
        // type, while nakit_tutar + cek_tutar + senet_tutar equals tutar.
        var cte = $@"
SELECT
    MIN(id) AS id, MIN(makbuz_tip) AS makbuz_tip, MAX(cari_kod) AS cari_kod, MAX(cari_unvan) AS cari_unvan,
    MAX(satici_kodu) AS satici_kodu, MAX(srmrk_kodu) AS srmrk_kodu, SUM(tutar) AS tutar, MIN(vade) AS vade, cha_seri, cha_sira,
    MAX(durum) AS durum, MAX(aciklama) AS aciklama, MAX(olusturan_adi) AS olusturan_adi, MAX(olusturan_id) AS olusturan_id,
    MAX(olusturma_t) AS olusturma_t, MAX(teslim_durumu) AS teslim_durumu, MAX(teslim_alan_adi) AS teslim_alan_adi,
    MAX(teslim_t) AS teslim_t,
    -- Kapanmış dönem (kasa sıfırlaması): kapatma_id GROUP BY'da → grup içinde tek değer, doğrudan
    -- okunur. Silme aksiyonunu UI'da gizlemek için (backend IptalSql 1c ile aynı kural).
    CAST(CASE WHEN kapatma_id IS NOT NULL THEN 1 ELSE 0 END AS bit) AS kapatildi,
    COUNT(*) AS kalem_sayisi,
    SUM(CASE WHEN makbuz_tip = 1 THEN 1 ELSE 0 END) AS cek_adet,
    SUM(CASE WHEN makbuz_tip = 2 THEN 1 ELSE 0 END) AS senet_adet,
    -- Tip bazında TUTAR (27.09.2026): makbuz_tip MIN (temsilci) ve tutar SUM olduğu için karışık
    -- çek+senet makbuzunun tamamı istemcinin özetinde 'Çek' kovasına düşüyordu; 'Senet' süzgeci
    -- açıkken senet tutarı hiç görünmüyordu. Toplamları tutar = nakit + çek + senet.
    SUM(CASE WHEN makbuz_tip = 0 THEN tutar ELSE 0 END) AS nakit_tutar,
    SUM(CASE WHEN makbuz_tip = 1 THEN tutar ELSE 0 END) AS cek_tutar,
    SUM(CASE WHEN makbuz_tip = 2 THEN tutar ELSE 0 END) AS senet_tutar
FROM dbo.APP_TAHSILAT_MAKBUZ {where}
GROUP BY cha_seri, cha_sira, durum, kapatma_id{having}";

        // The grouped query is embedded twice in one batch: the first result set is the group
        // count over all pages, and the second is the requested page, both using the same
        // parameters. Sorting by id after olusturma_t keeps pages stable when timestamps tie.
        cmd.CommandText = $@"
SELECT COUNT(*) FROM ({cte}) g;
{cte}
ORDER BY olusturma_t DESC, id DESC
OFFSET @offset ROWS FETCH NEXT @limit ROWS ONLY;";
        // Example: page 3 with size 50 skips 100 groups and returns groups 101 to 150.
        cmd.Parameters.AddWithValue("@offset", (sayfa - 1) * sayfaBoyut);
        cmd.Parameters.AddWithValue("@limit", sayfaBoyut);

        var toplam = 0;
        var liste = new List<TahsilatMakbuzOzetDto>();
        using var reader = await cmd.ExecuteReaderAsync(ct);
        if (await reader.ReadAsync(ct)) toplam = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
        // Moves from the count result set to the page result set; without it the loop would read
        // from the count set.
        await reader.NextResultAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var dto = OkuOzet(reader);
            // These columns come only from the list query, so they are read by name here after
            // OkuOzet has filled the shared fields.
            dto.KalemSayisi = reader.GetInt32(reader.GetOrdinal("kalem_sayisi"));
            dto.CekAdet = reader.GetInt32(reader.GetOrdinal("cek_adet"));
            dto.SenetAdet = reader.GetInt32(reader.GetOrdinal("senet_adet"));
            dto.NakitTutar = reader.GetDecimal(reader.GetOrdinal("nakit_tutar"));
            dto.CekTutar = reader.GetDecimal(reader.GetOrdinal("cek_tutar"));
            dto.SenetTutar = reader.GetDecimal(reader.GetOrdinal("senet_tutar"));
            dto.SrmrkKodu = Str(reader, "srmrk_kodu");
            liste.Add(dto);
        }
        return (toplam, liste);
    }

    /// <summary>Detay: evrak (seri+sıra, yoksa tek id) altındaki tüm kalemler, id sırasında.
    /// Çek/senet kalemlerinde tutar, vade ve banka bilgileri varsa Mikro ödeme emrinden, yoksa
    /// makbuz kaydından okunur. Toplam = kalemlerin tutarlarının toplamı; vade = en erken vade.</summary>
    public async Task<TahsilatMakbuzDetayDto?> GetAsync(long id, CancellationToken ct = default)
    {
        using var conn = await factory.CreateOpenConnectionAsync(ct);

        // Önce evrağın seri/sira/durum + kapanmış-dönem damgası (kapatma_id).
        string? seri = null;
        int? sira = null;
        string? durum = null;
        long? kapatma = null;
        // The first query only fetches the document key of the given row; an unknown id returns
        // null right away.
        await using (var ad = new SqlCommand("SELECT cha_seri, cha_sira, durum, kapatma_id FROM dbo.APP_TAHSILAT_MAKBUZ WHERE id = @id", conn) { CommandTimeout = 30 })
        {
            ad.Parameters.AddWithValue("@id", id);
            await using var r0 = await ad.ExecuteReaderAsync(ct);
            if (!await r0.ReadAsync(ct)) return null;
            seri = r0.IsDBNull(0) ? null : r0.GetString(0);
            sira = r0.IsDBNull(1) ? null : r0.GetInt32(1);
            durum = r0.IsDBNull(2) ? null : r0.GetString(2);
            // GetValue with Convert.ToInt64 accepts whichever integer type the column is read as.
            kapatma = r0.IsDBNull(3) ? null : Convert.ToInt64(r0.GetValue(3));
        }

        // Returns every row of the same document, status and closing period in id order. The join
        // to CARI_HESAP_HAREKETLERI only matches cheque or bond rows in KESILDI state, so cash and
        // MIKRODA_YOK rows keep their own values. NULLIF over trimmed text turns blank
        // ODEME_EMIRLERI fields into NULL so COALESCE falls back to the receipt's column.
        await using var cmd = new SqlCommand(@"
SELECT m.id, m.makbuz_tip, m.cari_kod, m.cari_unvan, m.satici_kodu,
       CAST(COALESCE(s.sck_tutar, m.tutar) AS decimal(18,2)) AS tutar,
       CAST(COALESCE(s.sck_vade,  m.vade)  AS date)          AS vade,
       m.cha_seri, m.cha_sira,
       m.durum, m.aciklama, m.olusturan_adi, m.olusturan_id, m.olusturma_t,
       m.teslim_durumu, m.teslim_alan_adi, m.teslim_t, m.srmrk_kodu,
       CAST(CASE WHEN m.kapatma_id IS NOT NULL THEN 1 ELSE 0 END AS bit) AS kapatildi,
       COALESCE(NULLIF(LTRIM(RTRIM(s.sck_no)),           N''), m.cek_senet_no) AS cek_senet_no,
       COALESCE(NULLIF(LTRIM(RTRIM(s.sck_banka_adres1)), N''), m.banka)        AS banka,
       COALESCE(NULLIF(LTRIM(RTRIM(s.sck_sube_adres2)),  N''), m.sube)         AS sube,
       COALESCE(NULLIF(LTRIM(RTRIM(s.sck_borclu)),       N''), m.borclu)       AS borclu,
       COALESCE(NULLIF(LTRIM(RTRIM(s.sck_kesideyeri)),   N''), m.kesideyeri)   AS kesideyeri,
       m.cha_trefno
FROM dbo.APP_TAHSILAT_MAKBUZ m
LEFT JOIN CARI_HESAP_HAREKETLERI c
       ON c.cha_Guid = m.cha_guid AND c.cha_evrak_tip = 1 AND c.cha_iptal = 0
      AND m.makbuz_tip IN (1, 2) AND m.durum = N'KESILDI'
LEFT JOIN ODEME_EMIRLERI s
       ON s.sck_refno = c.cha_trefno AND s.sck_iptal = 0
WHERE m.durum = @durum
  AND ((@kapatma IS NULL AND m.kapatma_id IS NULL) OR m.kapatma_id = @kapatma)
  AND ((@sira IS NOT NULL AND m.cha_seri = @seri AND m.cha_sira = @sira) OR (@sira IS NULL AND m.id = @id))
ORDER BY m.id", conn) { CommandTimeout = 30 };
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@seri", (object?)seri ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@sira", (object?)sira ?? DBNull.Value);
        // A row whose durum is NULL yields a NULL parameter here; m.durum = NULL then matches
        // nothing, and the method returns null after the loop.
        cmd.Parameters.AddWithValue("@durum", (object?)durum ?? DBNull.Value);
        // A NULL period selects only rows without kapatma_id, and a value selects only rows of
        // that period, so open and closed rows of the same document never mix.
        cmd.Parameters.Add("@kapatma", SqlDbType.BigInt).Value = (object?)kapatma ?? DBNull.Value;

        TahsilatMakbuzOzetDto? bas = null;
        string? srmrk = null;
        // Totals are built from the returned rows, which carry the ODEME_EMIRLERI amount and due
        // date for cheque and bond rows when present.
        decimal toplam = 0m;
        DateTime? enErken = null;
        var cek = 0;
        var senet = 0;
        var kalemler = new List<TahsilatMakbuzKalemDto>();

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var dto = OkuOzet(reader);
            // Rows arrive in id order, so the header fields and srmrk_kodu come from the lowest-id
            // row.
            if (bas is null) { bas = dto; srmrk = Str(reader, "srmrk_kodu"); }
            toplam += dto.Tutar;
            if (dto.Tip == 1) cek++;
            else if (dto.Tip == 2) senet++;
            // Rows without a due date are skipped; due dates of 10 May and 2 May leave 2 May.
            if (dto.Vade is { } v && (enErken is null || v < enErken)) enErken = v;
            kalemler.Add(new TahsilatMakbuzKalemDto
            {
                Id = dto.Id,
                Tip = dto.Tip,
                Tutar = dto.Tutar,
                Vade = dto.Vade,
                CekSenetNo = Str(reader, "cek_senet_no"),
                Banka = Str(reader, "banka"),
                Sube = Str(reader, "sube"),
                Borclu = Str(reader, "borclu"),
                Kesideyeri = Str(reader, "kesideyeri"),
                ChaTrefno = Str(reader, "cha_trefno"),
            });
        }
        if (bas is null) return null;

        // bas is set only when a row is also added to kalemler, so index 0 exists here; header
        // cheque fields come from the lowest-id row, while Tutar is the sum and Vade the earliest
        // date.
        var b = kalemler[0]; // üst seviye çek/senet alanları ilk kalemden
        return new TahsilatMakbuzDetayDto
        {
            Id = bas.Id,
            Tip = bas.Tip,
            CariKod = bas.CariKod,
            CariUnvan = bas.CariUnvan,
            SaticiKodu = bas.SaticiKodu,
            Tutar = toplam,
            Vade = enErken,
            Seri = bas.Seri,
            Sira = bas.Sira,
            Durum = bas.Durum,
            Aciklama = bas.Aciklama,
            OlusturanAdi = bas.OlusturanAdi,
            OlusturanId = bas.OlusturanId,
            OlusturmaT = bas.OlusturmaT,
            TeslimDurumu = bas.TeslimDurumu,
            TeslimAlanAdi = bas.TeslimAlanAdi,
            TeslimT = bas.TeslimT,
            Kapatildi = bas.Kapatildi,
            KalemSayisi = kalemler.Count,
            CekAdet = cek,
            SenetAdet = senet,
            SrmrkKodu = srmrk,
            CekSenetNo = b.CekSenetNo,
            Banka = b.Banka,
            Sube = b.Sube,
            Borclu = b.Borclu,
            Kesideyeri = b.Kesideyeri,
            ChaTrefno = b.ChaTrefno,
            Kalemler = kalemler,
        };
    }

    /// <summary>Evrağın en yeni canlı (KESILDI, yoksa MIKRODA_YOK) kaydının sahibi; olusturan_id boşsa -1,
    /// kayıt yoksa null.</summary>
    public async Task<int?> OlusturanIdByEvrakAsync(string seri, int sira, CancellationToken ct = default)
    {
        using var conn = await factory.CreateOpenConnectionAsync(ct);
        // KESILDI rows sort before MIKRODA_YOK rows, and newer ids come first within each status,
        // so TOP 1 picks the newest live row. ISNULL to -1 lets the caller tell an ownerless row
        // (-1) from no row at all (null).
        await using var cmd = new SqlCommand(@"
SELECT TOP 1 ISNULL(olusturan_id, -1)
FROM dbo.APP_TAHSILAT_MAKBUZ
WHERE cha_seri = @seri AND cha_sira = @sira AND durum IN (N'KESILDI', N'MIKRODA_YOK')
ORDER BY CASE durum WHEN N'KESILDI' THEN 0 ELSE 1 END, id DESC;", conn) { CommandTimeout = 30 };
        // A null seri becomes NULL in SQL, where cha_seri = NULL matches no row, so the result is
        // null.
        cmd.Parameters.AddWithValue("@seri", (object?)seri ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@sira", sira);
        var sonuc = await cmd.ExecuteScalarAsync(ct);
        return sonuc is null or DBNull ? null : Convert.ToInt32(sonuc);
    }

    /// <summary>Evrağın saklı satıcı kodu: en yeni canlı (KESILDI, yoksa MIKRODA_YOK) kayıttan;
    /// hiç kayıt yoksa null.</summary>
    public async Task<string?> SaticiKoduByEvrakAsync(string seri, int sira, CancellationToken ct = default)
    {
        using var conn = await factory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(@"
SELECT TOP 1 satici_kodu
FROM dbo.APP_TAHSILAT_MAKBUZ
WHERE cha_seri = @seri AND cha_sira = @sira AND durum IN (N'KESILDI', N'MIKRODA_YOK')
ORDER BY CASE durum WHEN N'KESILDI' THEN 0 ELSE 1 END, id DESC;", conn) { CommandTimeout = 30 };
        cmd.Parameters.AddWithValue("@seri", (object?)seri ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@sira", sira);
        var sonuc = await cmd.ExecuteScalarAsync(ct);
        // Returns null both when no row matches and when the chosen row has no satici_kodu.
        return sonuc is null or DBNull ? null : Convert.ToString(sonuc);
    }

    /// <summary>Mikro mutabakatı: Mikro'da evrağı silinmiş canlı satırlar tek komutta MIKRODA_YOK'a
    /// çevrilir; etkilenen satır sayısı döner.</summary>
    public async Task<int> MikroMutabakatAsync(CancellationToken ct = default)
    {
        using var conn = await factory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(MutabakatSql, conn) { CommandTimeout = 60 };
        var sonuc = await cmd.ExecuteScalarAsync(ct);
        // The count is read from the first column of the first result row; an empty result counts
        // as 0.
        return sonuc is null or DBNull ? 0 : Convert.ToInt32(sonuc);
    }

    /// <summary>Teslim işareti (evrak bazında aksiyon): grubun her KESILDI kaydına yazılır
    /// (aynı kapatma_id dönemi içinde). Nakit makbuzda teslim işareti reddedilir.
    /// Teslim alan: oturumdaki kullanıcının adı.</summary>
    public async Task<MakbuzTeslimSonuc> TeslimIsaretleAsync(long id, int kullaniciId, string? kullaniciAdi, bool teslim, CancellationToken ct = default)
    {
        using var conn = await factory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(TeslimSql(teslim), conn) { CommandTimeout = 30 };
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@uid", kullaniciId);
        // The name passes through Kirp with a limit of 64 and becomes an empty string if that
        // gives null, so marking writes an empty teslim_alan_adi rather than NULL.
        cmd.Parameters.AddWithValue("@uad", Kirp(kullaniciAdi, 64) ?? string.Empty);
        var sonuc = await cmd.ExecuteScalarAsync(ct);
        var n = sonuc is null or DBNull ? 0 : Convert.ToInt32(sonuc);
        // Maps the batch result: a positive count is Isaretlendi and -1 is NakitMakbuz. A 0
        // (unknown id, status not KESILDI, or no row updated) becomes MakbuzYok.
        return n <= 0
            ? (n == -1 ? MakbuzTeslimSonuc.NakitMakbuz : MakbuzTeslimSonuc.MakbuzYok)
            : MakbuzTeslimSonuc.Isaretlendi;
    }

    /// <summary>Sonuç: güncellenen satır sayısı; 0 = kayıt yok/KESILDI değil, -1 = nakit makbuz.
    /// Kilitli okuma (UPDLOCK+HOLDLOCK) ile tek işlemde çalışır.</summary>
    private static string TeslimSql(bool teslim)
    {
        // Marking stamps the user id, the user name and the UTC time; clearing sets BEKLIYOR and
        // nulls all three.
        var guncelle = teslim
            ? "teslim_durumu = N'TESLIM_EDILDI', teslim_alan_id = @uid, teslim_alan_adi = @uad, teslim_t = SYSUTCDATETIME()"
            : "teslim_durumu = N'BEKLIYOR', teslim_alan_id = NULL, teslim_alan_adi = NULL, teslim_t = NULL";
        // The cash check is added only when marking, so clearing still runs on a cash row and
        // resets it to BEKLIYOR.
        var nakitKapi = teslim
            ? "IF @tip = 0 BEGIN ROLLBACK TRAN; SELECT -1 AS sonuc; RETURN; END;\n\n" // nakit makbuzda teslim işareti yok
            : "";
        // XACT_ABORT makes any runtime error roll back the whole transaction. UPDLOCK with
        // HOLDLOCK keeps the looked-up row locked until commit, so its status and key cannot
        // change between the check and the update. An unknown id leaves @durum NULL and exits with
        // 0, and each early exit rolls back before returning its result. @@ROWCOUNT is copied
        // right after the UPDATE, so it holds the number of updated rows.
        return $@"
SET XACT_ABORT ON;
SET NOCOUNT ON;
BEGIN TRAN;

DECLARE @s nvarchar(20), @sira int, @durum nvarchar(20), @kapatma bigint, @tip int, @n int;
SELECT @s = cha_seri, @sira = cha_sira, @durum = durum, @kapatma = kapatma_id, @tip = makbuz_tip
FROM dbo.APP_TAHSILAT_MAKBUZ WITH (UPDLOCK, HOLDLOCK)
WHERE id = @id;

IF @durum IS NULL OR @durum <> N'KESILDI' BEGIN ROLLBACK TRAN; SELECT 0 AS sonuc; RETURN; END;

{nakitKapi}UPDATE dbo.APP_TAHSILAT_MAKBUZ
SET {guncelle}
WHERE durum = N'KESILDI'
  AND ((@kapatma IS NULL AND kapatma_id IS NULL) OR kapatma_id = @kapatma)
  AND ((@sira IS NOT NULL AND cha_seri = @s AND cha_sira = @sira) OR (@sira IS NULL AND id = @id));
SET @n = @@ROWCOUNT;

COMMIT TRAN;
SELECT @n AS sonuc;";
    }
}
