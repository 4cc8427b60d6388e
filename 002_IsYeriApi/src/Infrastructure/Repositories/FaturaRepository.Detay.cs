using Microsoft.Data.SqlClient;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Fatura;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Fatura detayının yan okumaları (alıcı, iade edilen fatura, fatura notu, belgedeki alıcı kimliği)
/// ve detaylı ekstrenin belge gruplaması. Yan okumalar birlikte beklendiği için her biri kendi
/// bağlantısını açar.
/// </summary>
public partial class FaturaRepository
{
    /// <summary>Alıcı: cari kartı ve fatura adresi; cari kodu yoksa ya da kart bulunamazsa boş.</summary>
    private async Task<AliciDto> AliciBilgileriAsync(string? cariKodu)
    {
        // A blank or missing cari code returns an empty buyer without querying, so callers never
        // receive null.
        if (string.IsNullOrWhiteSpace(cariKodu)) return new AliciDto();
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        await using var cmd = new SqlCommand(@"
            SELECT
                c.cari_unvan1          AS unvan,
                c.cari_VergiKimlikNo   AS vkn,
                c.cari_vdaire_no       AS tckn,
                c.cari_vdaire_adi      AS vergiDairesi,
                LTRIM(RTRIM(
                    ISNULL(a.adr_cadde, '') +
                    CASE WHEN ISNULL(a.adr_mahalle, '') <> '' THEN ' ' + a.adr_mahalle ELSE '' END +
                    CASE WHEN ISNULL(a.adr_sokak,   '') <> '' THEN ' ' + a.adr_sokak   ELSE '' END +
                    CASE WHEN ISNULL(a.adr_Apt_No,  '') <> '' THEN ' No:' + a.adr_Apt_No ELSE '' END
                ))                     AS adres,
                a.adr_ilce             AS ilce,
                a.adr_il               AS il,
                a.adr_posta_kodu       AS postaKodu,
                a.adr_tel_no1          AS telNo1,
                a.adr_tel_bolge_kodu   AS telBolge,
                a.adr_tel_ulke_kodu    AS telUlke,
                c.cari_CepTel          AS cepTel,
                c.cari_EMail           AS email
            FROM dbo.CARI_HESAPLAR c
            LEFT JOIN dbo.CARI_HESAP_ADRESLERI a
                ON  a.adr_cari_kod  = c.cari_kod
                AND a.adr_adres_no  = c.cari_fatura_adres_no
                AND a.adr_iptal     = 0
            WHERE c.cari_kod = @cariKod", conn);
        cmd.Parameters.AddWithValue("@cariKod", cariKodu);
        await using var r = await cmd.ExecuteReaderAsync();
        // When no card matches the code, the result is an empty AliciDto, just as for a blank
        // code.
        if (!await r.ReadAsync()) return new AliciDto();

        // 10 hane VKN, 11 hane TCKN — hangi kolonda durduğuna bakılmaksızın (irsaliye alıcısıyla aynı kural).
        string? vkn = null, tckn = null;
        // The vkn column is checked first, so if both columns hold 10-digit values, ??= keeps the
        // vkn one. Values of any other length are dropped. For example, a 10-character value found
        // only in the tax office number column still becomes Vkn.
        foreach (var aday in new[] { KesinMetin(r["vkn"]), KesinMetin(r["tckn"]) })
        {
            if (aday?.Length == 10) vkn ??= aday;
            else if (aday?.Length == 11) tckn ??= aday;
        }
        return new AliciDto
        {
            Unvan = KesinMetin(r["unvan"]),
            Vkn = vkn,
            Tckn = tckn,
            VergiDairesi = KesinMetin(r["vergiDairesi"]),
            Adres = KesinMetin(r["adres"]),
            Ilce = KesinMetin(r["ilce"]),
            Il = KesinMetin(r["il"]),
            PostaKodu = KesinMetin(r["postaKodu"]),
            Tel = CariTelefonu.TamNumara(r["telNo1"]?.ToString(), r["telBolge"]?.ToString(),
                r["telUlke"]?.ToString(), r["cepTel"]?.ToString()),
            Email = KesinMetin(r["email"])
        };
    }

    /// <summary>İade faturasının e-belge kaydındaki iade edilen fatura no ve tarihi; yoksa (null, null).</summary>
    private async Task<(string? No, DateTime? Tarih)> IadeEdilenFaturaAsync(string? faturaUid)
    {
        // A uid that does not parse as a Guid, including null or empty, returns (null, null)
        // before any connection is opened.
        if (!Guid.TryParse(faturaUid, out var uid)) return (null, null);
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        // Records with a blank return number are excluded in SQL. Among the rest, the most
        // recently updated one is used.
        await using var cmd = new SqlCommand(@"
            SELECT TOP 1 e.ebh_iade_fat_no1, e.ebh_iade_fat_tarihi1
            FROM dbo.EBELGE_EVRAK_HAREKETLERI e
            WHERE e.ebh_related_uid = @uid
              AND e.ebh_iptal = 0
              AND LTRIM(RTRIM(ISNULL(e.ebh_iade_fat_no1, N''))) <> N''
            ORDER BY e.ebh_lastup_date DESC", conn);
        cmd.Parameters.AddWithValue("@uid", uid);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return (null, null);
        var no = KesinMetin(r["ebh_iade_fat_no1"]);
        // Tarih ancak numarayla birlikte anlamlıdır.
        return no is null ? (null, null) : (no, TarihAl(r["ebh_iade_fat_tarihi1"]));
    }

    /// <summary>Faturanın evrak açıklama satırları (1..10), boş olmayanlar alt alta; yoksa null.</summary>
    private async Task<string?> FaturaNotuAsync(string? faturaUid)
    {
        if (!Guid.TryParse(faturaUid, out var uid)) return null;
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        // The note table has no invoice guid, so the match goes through the ledger header's
        // series, number and document type. Only the first matching note row is read.
        await using var cmd = new SqlCommand(@"
            SELECT TOP 1
                egk_evracik1, egk_evracik2, egk_evracik3, egk_evracik4, egk_evracik5,
                egk_evracik6, egk_evracik7, egk_evracik8, egk_evracik9, egk_evracik10
            FROM dbo.EVRAK_ACIKLAMALARI egk
            WHERE egk.egk_iptal = 0
              AND EXISTS (
                    SELECT 1 FROM dbo.CARI_HESAP_HAREKETLERI cha
                     WHERE cha.cha_Guid         = @uid
                       AND cha.cha_iptal        = 0
                       AND cha.cha_evrakno_seri = egk.egk_evr_seri
                       AND cha.cha_evrakno_sira = egk.egk_evr_sira
                       AND cha.cha_evrak_tip    = egk.egk_evr_tip)", conn);
        cmd.Parameters.AddWithValue("@uid", uid);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        // Columns are read by ordinal 0 to 9, so the SELECT must keep egk_evracik1..10 in that
        // order. OfType drops the lines that KesinMetin turned into null.
        var satirlar = Enumerable.Range(0, 10).Select(i => KesinMetin(r[i])).OfType<string>().ToList();
        return satirlar.Count > 0 ? string.Join("\n", satirlar) : null;
    }

    /// <summary>
    /// E-belgede alıcı olarak yazılmış VKN/TCKN (E_FATURA_DETAYLARI). Belge gönderildikten sonra cari
    /// kartı değişse de belge bu numarayla kesilmiştir; okunamazsa null.
    /// </summary>
    private async Task<string?> BelgedekiAliciKimligiAsync(string? faturaUid)
    {
        if (!Guid.TryParse(faturaUid, out var uid)) return null;
        // Only SqlException is caught. Any other failure still reaches the caller.
        try
        {
            await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
            await using var cmd = new SqlCommand(@"
                SELECT TOP 1 efd.efd_mVkn
                FROM dbo.E_FATURA_DETAYLARI efd
                WHERE efd.efd_fat_uid = @uid
                  AND efd.efd_iptal   = 0", conn);
            cmd.Parameters.AddWithValue("@uid", uid);
            return KesinMetin(await cmd.ExecuteScalarAsync());
        }
        catch (SqlException)
        {
            // Belgedeki kimlik okunamazsa alıcı cari kartından basılır.
            return null;
        }
    }

    /// <summary>
    /// Satırı belgesinin (seri, sıra) grubuna ekler; grup yoksa açar. Grubun satır listesi
    /// <paramref name="satirListeleri"/>'ndeki listenin kendisidir, sonradan eklenenler de gruba düşer.
    /// </summary>
    private static void SatiriGrubaEkle(FaturaSatirDto satir, string? belgeSeri, int belgeSira,
        Dictionary<string, int> index, List<CariFaturaKalemGrubuDto> gruplar,
        List<List<FaturaSatirDto>> satirListeleri, ref int satirSayisi)
    {
        // The series is trimmed in the key, so "A " and "A" share a group. For example, series
        // "AB" with number 12 gives "AB|12". A null series gives "|12", the same key as an empty
        // one.
        var anahtar = $"{belgeSeri?.Trim()}|{belgeSira}";
        if (!index.TryGetValue(anahtar, out var sira))
        {
            // A group's index is its position in both gruplar and satirListeleri, so the two lists
            // must grow only here and in step.
            sira = gruplar.Count;
            index[anahtar] = sira;
            var liste = new List<FaturaSatirDto>();
            satirListeleri.Add(liste);
            // The date and invoice guid come from the first line of the group. Later lines do not
            // change them.
            gruplar.Add(new CariFaturaKalemGrubuDto
            {
                Seri = belgeSeri?.Trim(),
                Sira = belgeSira,
                Tarih = satir.Tarih,
                FaturaGuid = satir.FaturaGuid,
                Satirlar = liste
            });
        }
        satirListeleri[sira].Add(satir);
        // The counter grows by one for every line, across all groups.
        satirSayisi++;
    }
}
