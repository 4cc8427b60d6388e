using System.Data;
using System.Globalization;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Pos;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Kart tahsilatlarının (ODEME_ISLEMLERI), banka POS ayarlarının (BANKA_POS_AYAR), BIN
/// kataloğunun, mutabakatın ve komisyon-dahil ayarlarının SQL erişimi. Zamanlar UTC tutulur.
/// </summary>
public sealed class PosRepository : IPosRepository
{
    /// <summary>
    /// 15 seconds covers the single-statement commands. The receipt batches use 60 and the BIN
    /// merge uses 120.
    /// </summary>
    private const int Zaman = 15;
    /// <summary>
    /// This is pasted inside N'...' in the receipt batch and also keys the number sequence, so a
    /// new value starts numbering again from 1.
    /// </summary>
    private const string MakbuzSeri = "TS";

    /// <summary>
    /// The column order must match the ordinals read in GetBankaAyarAsync (0 to 15).
    /// </summary>
    private const string BankaKolonlari = """
        id, banka_kodu, banka_adi, altyapi, client_id,
        store_key_enc, store_key_nonce, store_key_tag,
        api_user, api_password_enc, api_password_nonce, api_password_tag,
        gateway_url, test_modu, max_taksit, aktif
        """;

    /// <summary>
    /// The column order must match the ordinals read in GetOdemeAsync (0 to 27). ayni_gun shifts
    /// both the answer time (or the creation time when there is no answer yet) and the current UTC
    /// time by 3 hours before comparing dates. An answer at 22:30 UTC therefore counts as the next
    /// day; if it is now 21:00 UTC on that same UTC day, the flag is 0.
    /// </summary>
    private const string OdemeKolonlari = """
        o.order_id, o.kaynak, o.banka_pos_ayar_id, b.banka_adi, o.cari_kod, o.cari_unvan, o.plasiyer_kod,
        o.kullanici_id, o.tutar, o.para_birimi, o.taksit, o.durum, o.kart_son4, o.kart_bin, o.kart_tipi,
        o.kart_sahibi, o.banka_auth_code, o.banka_trans_id, o.banka_host_ref_num, o.banka_proc_return_code,
        o.banka_response_msg, o.iade_kaynak_order_id, o.mikro_aktarildi, o.mikro_makbuz_seri,
        o.mikro_makbuz_no, o.olusturma_t, o.cevap_zamani,
        CASE WHEN CAST(DATEADD(HOUR, 3, ISNULL(o.cevap_zamani, o.olusturma_t)) AS date)
                = CAST(DATEADD(HOUR, 3, SYSUTCDATETIME()) AS date) THEN 1 ELSE 0 END AS ayni_gun
        """;

    private readonly SqlConnectionFactory _connectionFactory;

    public PosRepository(SqlConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    // ---------------------------------------------------------------- bankalar

    public async Task<IReadOnlyList<BankaPosDto>> ListBankalarAsync(
        bool sadeceAktif, int? portalKullaniciId, CancellationToken ct = default)
    {
        // Portal müşterisinde gösterilen azami taksit hesabın tavanına kırpılır.
        var kume = portalKullaniciId is int pk ? await PortalTavanKumesiAsync(pk, ct) : null;
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            SELECT id, banka_kodu, banka_adi, altyapi, aktif, test_modu, max_taksit,
                   logo_url, tek_cekim_varsayilan, taksit_notu
            FROM dbo.BANKA_POS_AYAR
            WHERE (@aktif = 0 OR aktif = 1)
            ORDER BY banka_adi;
            """, conn) { CommandTimeout = Zaman };
        cmd.Parameters.AddWithValue("@aktif", sadeceAktif);
        var liste = new List<BankaPosDto>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var kod = r.GetString(1);
            var max = r.GetInt32(6);
            liste.Add(new BankaPosDto
            {
                Id = r.GetInt32(0),
                BankaKodu = kod,
                BankaAdi = r.GetString(2),
                Altyapi = r.GetString(3),
                Aktif = r.GetBoolean(4),
                TestModu = r.GetBoolean(5),
                MaxTaksit = kume is null ? max : PortalTaksitTavani.Kirp(kume.Coz(kod, acquirerOzel: true), max),
                LogoUrl = r.IsDBNull(7) ? null : r.GetString(7),
                TekCekimVarsayilan = r.GetBoolean(8),
                TaksitNotu = r.IsDBNull(9) ? null : r.GetString(9),
            });
        }
        return liste;
    }

    /// <summary>
    /// Rows expired by gecerli_bitis_utc are ignored, and a NULL end date never expires. A row with
    /// a NULL bank code sets the general ceiling. With several such rows, or duplicate bank codes,
    /// the last row read wins. Bank codes are trimmed and compared case-insensitively.
    /// </summary>
    public async Task<PortalTaksitTavanKumesi> PortalTavanKumesiAsync(int kullaniciId, CancellationToken ct = default)
    {
        int? genel = null;
        var bankalar = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            SELECT banka_kodu, max_taksit
            FROM dbo.APP_POS_TAKSIT_TAVANI
            WHERE kullanici_id = @k
              AND (gecerli_bitis_utc IS NULL OR gecerli_bitis_utc > SYSUTCDATETIME());
            """, conn) { CommandTimeout = Zaman };
        cmd.Parameters.AddWithValue("@k", kullaniciId);
        try
        {
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                if (r.IsDBNull(0)) genel = r.GetInt32(1);
                else bankalar[r.GetString(0).Trim()] = r.GetInt32(1);
            }
        }
        catch (SqlException ex) when (ex.Number == 208)
        {
            // Tavan tablosu kurulmamış: genel varsayılan geçerli.
        }
        // Error 208 (the ceiling table does not exist) returns a set with no general ceiling and
        // no bank entries.
        return new PortalTaksitTavanKumesi(genel, bankalar);
    }

    public async Task<BankaPosAyarRow?> GetBankaAyarAsync(int bankaPosAyarId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(
            $"SELECT {BankaKolonlari} FROM dbo.BANKA_POS_AYAR WHERE id = @id;", conn) { CommandTimeout = Zaman };
        cmd.Parameters.AddWithValue("@id", bankaPosAyarId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) return null;
        // The encrypted columns are read by cast, so the row must hold non-NULL values in them.
        return new BankaPosAyarRow(
            r.GetInt32(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
            (byte[])r[5], (byte[])r[6], (byte[])r[7],
            r.GetString(8), (byte[])r[9], (byte[])r[10], (byte[])r[11],
            r.GetString(12), r.GetBoolean(13), r.GetInt32(14), r.GetBoolean(15));
    }

    /// <summary>
    /// An Id of 0 inserts and any other Id updates. Both branches output the row id, so the scalar
    /// read below returns it.
    /// </summary>
    public async Task<int> UpsertBankaAsync(BankaPosAyarRow row, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(row.Id == 0
            ? """
              INSERT INTO dbo.BANKA_POS_AYAR
                  (banka_kodu, banka_adi, altyapi, client_id, store_key_enc, store_key_nonce, store_key_tag,
                   api_user, api_password_enc, api_password_nonce, api_password_tag, gateway_url,
                   test_modu, max_taksit, aktif)
              OUTPUT INSERTED.id
              VALUES (@kod, @ad, @altyapi, @client, @sk, @skn, @skt, @user, @pw, @pwn, @pwt, @url,
                      @test, @max, @aktif);
              """
            : """
              UPDATE dbo.BANKA_POS_AYAR
              SET banka_kodu = @kod, banka_adi = @ad, altyapi = @altyapi, client_id = @client,
                  store_key_enc = @sk, store_key_nonce = @skn, store_key_tag = @skt,
                  api_user = @user, api_password_enc = @pw, api_password_nonce = @pwn,
                  api_password_tag = @pwt, gateway_url = @url, test_modu = @test,
                  max_taksit = @max, aktif = @aktif
              OUTPUT INSERTED.id
              WHERE id = @id;
              """, conn) { CommandTimeout = Zaman };
        cmd.Parameters.AddWithValue("@id", row.Id);
        cmd.Parameters.AddWithValue("@kod", row.BankaKodu);
        cmd.Parameters.AddWithValue("@ad", row.BankaAdi);
        cmd.Parameters.AddWithValue("@altyapi", row.Altyapi);
        cmd.Parameters.AddWithValue("@client", row.ClientId);
        // Size -1 makes these varbinary(max) parameters, so the size is not taken from each value.
        cmd.Parameters.Add("@sk", SqlDbType.VarBinary, -1).Value = row.StoreKeyEncrypted;
        cmd.Parameters.Add("@skn", SqlDbType.VarBinary, -1).Value = row.StoreKeyNonce;
        cmd.Parameters.Add("@skt", SqlDbType.VarBinary, -1).Value = row.StoreKeyTag;
        cmd.Parameters.AddWithValue("@user", row.ApiUser);
        cmd.Parameters.Add("@pw", SqlDbType.VarBinary, -1).Value = row.ApiPasswordEncrypted;
        cmd.Parameters.Add("@pwn", SqlDbType.VarBinary, -1).Value = row.ApiPasswordNonce;
        cmd.Parameters.Add("@pwt", SqlDbType.VarBinary, -1).Value = row.ApiPasswordTag;
        cmd.Parameters.AddWithValue("@url", row.GatewayUrl);
        cmd.Parameters.AddWithValue("@test", row.TestModu);
        cmd.Parameters.AddWithValue("@max", row.MaxTaksit);
        cmd.Parameters.AddWithValue("@aktif", row.Aktif);
        var id = await cmd.ExecuteScalarAsync(ct);
        // Güncellenecek kayıt yoksa OUTPUT satır üretmez.
        return id is null or DBNull
            ? throw new ArgumentException("Banka POS ayarı bulunamadı (id: " + row.Id + ").")
            : Convert.ToInt32(id);
    }

    public async Task<bool> DeleteBankaAsync(int bankaPosAyarId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("DELETE FROM dbo.BANKA_POS_AYAR WHERE id = @id;", conn) { CommandTimeout = Zaman };
        cmd.Parameters.AddWithValue("@id", bankaPosAyarId);
        return await cmd.ExecuteNonQueryAsync(ct) > 0;
    }

    // ---------------------------------------------------------------- ödeme satırları

    public async Task InsertHazirlananOdemeAsync(OdemeHazirlikRow row, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            INSERT INTO dbo.ODEME_ISLEMLERI
                (order_id, kaynak, banka_pos_ayar_id, cari_kod, cari_unvan, plasiyer_kod, kullanici_id,
                 moto_mu, tutar, para_birimi, taksit, durum, kart_son4, kart_bin, kart_tipi,
                 iade_kaynak_order_id, istek_ip)
            VALUES (@o, @kaynak, @banka, @cari, @unvan, @plasiyer, @kul, @moto, @tutar, @para, @taksit,
                    @durum, @son4, @bin, @tip, @iade, @ip);
            """, conn) { CommandTimeout = Zaman };
        cmd.Parameters.AddWithValue("@o", row.OrderId);
        cmd.Parameters.AddWithValue("@kaynak", row.Kaynak);
        cmd.Parameters.AddWithValue("@banka", row.BankaPosAyarId);
        Metin(cmd, "@cari", row.CariKod);
        Metin(cmd, "@unvan", row.CariUnvan);
        Metin(cmd, "@plasiyer", row.PlasiyerKod);
        cmd.Parameters.AddWithValue("@kul", row.KullaniciId);
        cmd.Parameters.AddWithValue("@moto", row.MotoMu);
        Tutar(cmd, "@tutar", row.Tutar);
        // A missing currency is stored as TRY.
        Metin(cmd, "@para", row.ParaBirimi ?? "TRY");
        cmd.Parameters.AddWithValue("@taksit", row.Taksit);
        cmd.Parameters.AddWithValue("@durum", row.Durum);
        Metin(cmd, "@son4", row.KartSon4);
        Metin(cmd, "@bin", row.KartBin);
        Metin(cmd, "@tip", row.KartTipi);
        Metin(cmd, "@iade", row.IadeKaynakOrderId);
        Metin(cmd, "@ip", row.IstekIp);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task Insert3dHazirlikAsync(Odeme3dHazirlikRow row, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // kaynak 3D, durum HAZIRLANDI and durum_3d BEKLIYOR are the exact values the callback,
        // timeout and reconciliation queries filter on.
        await using var cmd = new SqlCommand("""
            INSERT INTO dbo.ODEME_ISLEMLERI
                (order_id, kaynak, banka_pos_ayar_id, cari_kod, cari_unvan, plasiyer_kod, kullanici_id,
                 moto_mu, tutar, para_birimi, taksit, durum, durum_3d, expires_at, istek_ip,
                 kart_sahibi, srmrk_kodu, komisyon_dahil, komisyon_oran, taban_tutar)
            VALUES (@o, N'3D', @banka, @cari, @unvan, @plasiyer, @kul, 0, @tutar, N'TRY', @taksit,
                    N'HAZIRLANDI', N'BEKLIYOR', @bitis, @ip, @sahip, @srm, @kd, @oran, @taban);
            """, conn) { CommandTimeout = Zaman };
        cmd.Parameters.AddWithValue("@o", row.OrderId);
        cmd.Parameters.AddWithValue("@banka", row.BankaPosAyarId);
        Metin(cmd, "@cari", row.CariKod);
        Metin(cmd, "@unvan", row.CariUnvan);
        Metin(cmd, "@plasiyer", row.PlasiyerKod);
        cmd.Parameters.AddWithValue("@kul", row.KullaniciId);
        Tutar(cmd, "@tutar", row.Tutar);
        cmd.Parameters.AddWithValue("@taksit", row.Taksit);
        cmd.Parameters.AddWithValue("@bitis", row.ExpiresAt);
        Metin(cmd, "@ip", row.IstekIp);
        Metin(cmd, "@sahip", row.KartSahibi);
        Metin(cmd, "@srm", row.SrmrkKodu);
        cmd.Parameters.AddWithValue("@kd", row.KomisyonDahil);
        Tutar(cmd, "@oran", row.KomisyonOran);
        Tutar(cmd, "@taban", row.TabanTutar);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task InsertNon3dHazirlikAsync(Non3dHazirlikRow row, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // The non-3D row is fixed at moto 1, one instalment and TRY, with no durum_3d. This keeps
        // it out of the 3D timeout and reconciliation scans.
        await using var cmd = new SqlCommand("""
            INSERT INTO dbo.ODEME_ISLEMLERI
                (order_id, kaynak, banka_pos_ayar_id, cari_kod, cari_unvan, plasiyer_kod, kullanici_id,
                 moto_mu, tutar, para_birimi, taksit, durum, kart_son4, kart_bin, kart_tipi, kart_sahibi,
                 srmrk_kodu, istek_ip)
            VALUES (@o, N'NON3D', @banka, @cari, @unvan, @plasiyer, @kul, 1, @tutar, N'TRY', 1,
                    N'HAZIRLANDI', @son4, @bin, @tip, @sahip, @srm, @ip);
            """, conn) { CommandTimeout = Zaman };
        cmd.Parameters.AddWithValue("@o", row.OrderId);
        cmd.Parameters.AddWithValue("@banka", row.BankaPosAyarId);
        Metin(cmd, "@cari", row.CariKod);
        Metin(cmd, "@unvan", row.CariUnvan);
        Metin(cmd, "@plasiyer", row.PlasiyerKod);
        cmd.Parameters.AddWithValue("@kul", row.KullaniciId);
        Tutar(cmd, "@tutar", row.Tutar);
        Metin(cmd, "@son4", row.KartSon4);
        Metin(cmd, "@bin", row.KartBin);
        Metin(cmd, "@tip", row.KartTipi);
        Metin(cmd, "@sahip", row.KartSahibi);
        Metin(cmd, "@srm", row.SrmrkKodu);
        Metin(cmd, "@ip", row.IstekIp);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Unlike the 3D updates, this has no state guard and overwrites whatever state the row is in.
    /// A null raw response keeps the stored one.
    /// </summary>
    public async Task UpdateOdemeSonucAsync(OdemeSonucGuncellemeRow row, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            UPDATE dbo.ODEME_ISLEMLERI
            SET durum = @durum, banka_auth_code = @auth, banka_trans_id = @trans,
                banka_host_ref_num = @host, banka_proc_return_code = @proc,
                banka_response_msg = @msg, banka_raw_response = ISNULL(@raw, banka_raw_response),
                cevap_zamani = SYSUTCDATETIME(), son_guncelleme = SYSUTCDATETIME()
            WHERE order_id = @o;
            """, conn) { CommandTimeout = Zaman };
        cmd.Parameters.AddWithValue("@o", row.OrderId);
        cmd.Parameters.AddWithValue("@durum", row.Durum);
        Metin(cmd, "@auth", row.BankaAuthCode);
        Metin(cmd, "@trans", row.BankaTransId);
        Metin(cmd, "@host", row.BankaHostRefNum);
        Metin(cmd, "@proc", row.BankaProcReturnCode);
        Metin(cmd, "@msg", row.BankaResponseMsg);
        Metin(cmd, "@raw", row.BankaRawResponse);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Yalnız HAZIRLANDI satırı günceller; tekrar gelen dönüş 0 döner ve makbuz ikinci kez kesilmez.
    /// </summary>
    public async Task<int> Update3dCallbackAsync(Odeme3dCallbackRow row, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // The ISNULL on the card fields keeps the values stored at preparation when the callback
        // omits them. The raw response is replaced even with NULL.
        await using var cmd = new SqlCommand("""
            UPDATE dbo.ODEME_ISLEMLERI
            SET durum = @durum, durum_3d = @d3, banka_auth_code = @auth, banka_trans_id = @trans,
                banka_host_ref_num = @host, banka_proc_return_code = @proc, banka_response_msg = @msg,
                banka_raw_response = @raw, kart_son4 = ISNULL(@son4, kart_son4),
                kart_bin = ISNULL(@bin, kart_bin), kart_tipi = ISNULL(@tip, kart_tipi),
                session_id = @sid, cevap_zamani = SYSUTCDATETIME(), son_guncelleme = SYSUTCDATETIME()
            WHERE order_id = @o AND durum = N'HAZIRLANDI';
            """, conn) { CommandTimeout = Zaman };
        cmd.Parameters.AddWithValue("@o", row.OrderId);
        Metin(cmd, "@durum", row.Durum);
        Metin(cmd, "@d3", row.Durum3D);
        Metin(cmd, "@auth", row.BankaAuthCode);
        Metin(cmd, "@trans", row.BankaTransId);
        Metin(cmd, "@host", row.BankaHostRefNum);
        Metin(cmd, "@proc", row.BankaProcReturnCode);
        Metin(cmd, "@msg", row.BankaResponseMsg);
        Metin(cmd, "@raw", row.BankaRawResponse);
        Metin(cmd, "@son4", row.KartSon4);
        Metin(cmd, "@bin", row.KartBin);
        Metin(cmd, "@tip", row.KartTipi);
        Metin(cmd, "@sid", row.SessionId);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// The HAZIRLANDI guard leaves rows already finished by a callback or reconciliation untouched.
    /// The message is cut to 500 characters in SQL.
    /// </summary>
    public async Task Update3dBaslatRedAsync(string orderId, string mesaj, string? procReturnCode, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            UPDATE dbo.ODEME_ISLEMLERI
            SET durum = N'REDDEDILDI', durum_3d = N'REDDEDILDI', banka_response_msg = LEFT(@msg, 500),
                banka_proc_return_code = @proc, cevap_zamani = SYSUTCDATETIME(), son_guncelleme = SYSUTCDATETIME()
            WHERE order_id = @o AND durum = N'HAZIRLANDI';
            """, conn) { CommandTimeout = Zaman };
        cmd.Parameters.AddWithValue("@o", orderId);
        cmd.Parameters.AddWithValue("@msg", mesaj);
        Metin(cmd, "@proc", procReturnCode);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// This looks only at BASARILI rows created within the last saniye seconds with an identical
    /// amount at 4 decimal places. With 60, a payment for the same user, cari and amount made 59
    /// seconds ago counts as a repeat.
    /// </summary>
    public async Task<bool> Non3dTekrarVarMiAsync(int kullaniciId, string cariKod, decimal tutar, int saniye,
        CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            SELECT CASE WHEN EXISTS (
                SELECT 1 FROM dbo.ODEME_ISLEMLERI
                WHERE kullanici_id = @kul AND cari_kod = @cari AND tutar = @tutar AND durum = N'BASARILI'
                  AND olusturma_t >= DATEADD(SECOND, -@sn, SYSUTCDATETIME())) THEN 1 ELSE 0 END;
            """, conn) { CommandTimeout = Zaman };
        cmd.Parameters.AddWithValue("@kul", kullaniciId);
        cmd.Parameters.AddWithValue("@cari", cariKod);
        Tutar(cmd, "@tutar", tutar);
        cmd.Parameters.AddWithValue("@sn", saniye);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct)) == 1;
    }

    public async Task<OdemeDurumComposedRow?> GetOdemeDurumComposedAsync(string orderId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            SELECT order_id, durum, durum_3d, tutar, taksit, kart_son4, kart_tipi, banka_auth_code,
                   banka_trans_id, banka_proc_return_code, banka_response_msg,
                   ISNULL(son_guncelleme, olusturma_t)
            FROM dbo.ODEME_ISLEMLERI WHERE order_id = @o;
            """, conn) { CommandTimeout = Zaman };
        cmd.Parameters.AddWithValue("@o", orderId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) return null;
        return new OdemeDurumComposedRow(
            r.GetString(0), Str(r, 1), Str(r, 2), r.GetDecimal(3), r.GetInt32(4), Str(r, 5), Str(r, 6),
            Str(r, 7), Str(r, 8), Str(r, 9), Str(r, 10), r.GetDateTime(11));
    }

    public async Task<OdemeDetayDto?> GetOdemeAsync(string orderId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand($"""
            SELECT {OdemeKolonlari}
            FROM dbo.ODEME_ISLEMLERI o
            LEFT JOIN dbo.BANKA_POS_AYAR b ON b.id = o.banka_pos_ayar_id
            WHERE o.order_id = @o;
            """, conn) { CommandTimeout = Zaman };
        cmd.Parameters.AddWithValue("@o", orderId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) return null;
        return new OdemeDetayDto
        {
            OrderId = r.GetString(0),
            Kaynak = Str(r, 1) ?? "",
            BankaPosAyarId = r.GetInt32(2),
            BankaAdi = Str(r, 3),
            CariKod = Str(r, 4) ?? "",
            CariUnvan = Str(r, 5) ?? "",
            PlasiyerKod = Str(r, 6),
            KullaniciId = r.IsDBNull(7) ? 0 : r.GetInt32(7),
            Tutar = r.GetDecimal(8),
            ParaBirimi = Str(r, 9) ?? "TRY",
            Taksit = r.GetInt32(10),
            Durum = Str(r, 11) ?? "",
            KartSon4 = Str(r, 12),
            KartBin = Str(r, 13),
            KartTipi = Str(r, 14),
            KartSahibi = Str(r, 15),
            BankaAuthCode = Str(r, 16),
            BankaTransId = Str(r, 17),
            BankaHostRefNum = Str(r, 18),
            BankaProcReturnCode = Str(r, 19),
            BankaResponseMsg = Str(r, 20),
            IadeKaynakOrderId = Str(r, 21),
            MikroAktarildi = r.GetBoolean(22),
            MikroMakbuzSeri = Str(r, 23),
            MikroMakbuzNo = Str(r, 24),
            IstekZamani = r.GetDateTime(25),
            CevapZamani = r.IsDBNull(26) ? null : r.GetDateTime(26),
            AyniGunMu = r.GetInt32(27) == 1,
        };
    }

    /// <summary>
    /// Only refunds that reached IADE count. With none, the result is 0.
    /// </summary>
    public async Task<decimal> ToplamBasariliIadeAsync(string kaynakOrderId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            SELECT ISNULL(SUM(tutar), 0) FROM dbo.ODEME_ISLEMLERI
            WHERE iade_kaynak_order_id = @o AND durum = N'IADE';
            """, conn) { CommandTimeout = Zaman };
        cmd.Parameters.AddWithValue("@o", kaynakOrderId);
        return Convert.ToDecimal(await cmd.ExecuteScalarAsync(ct));
    }

    /// <summary>
    /// Page and page size are clamped to at least 1. Page 3 with size 20 skips 40 rows. The count
    /// uses the same filter without paging. order_id breaks ties on equal times, so pages do not
    /// overlap.
    /// </summary>
    public async Task<(int toplam, IReadOnlyList<OdemeOzetDto> sayfa)> ListOdemelerAsync(
        OdemeListeleFiltre filtre, int sayfa, int sayfaBoyut, CancellationToken ct = default)
    {
        // This filter text is inserted into both statements, so one set of parameters serves the
        // count and the page.
        const string kosul = """
            WHERE (@cari IS NULL OR o.cari_kod = @cari)
              AND (@plasiyer IS NULL OR o.plasiyer_kod = @plasiyer)
              AND (@bas IS NULL OR o.olusturma_t >= @bas)
              AND (@bit IS NULL OR o.olusturma_t < @bit)
              AND (@durum IS NULL OR o.durum = @durum)
              AND (@mikro = 0 OR (o.durum = N'BASARILI' AND o.mikro_aktarildi = 0))
            """;
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand($"""
            SELECT COUNT(*) FROM dbo.ODEME_ISLEMLERI o {kosul};

            SELECT o.order_id, b.banka_adi, o.cari_kod, o.cari_unvan, o.plasiyer_kod, o.tutar, o.taksit,
                   o.durum, o.kart_son4, o.kart_tipi, o.iade_kaynak_order_id, o.mikro_aktarildi, o.olusturma_t
            FROM dbo.ODEME_ISLEMLERI o
            LEFT JOIN dbo.BANKA_POS_AYAR b ON b.id = o.banka_pos_ayar_id
            {kosul}
            ORDER BY o.olusturma_t DESC, o.order_id
            OFFSET @atla ROWS FETCH NEXT @boyut ROWS ONLY;
            """, conn) { CommandTimeout = Zaman };
        Metin(cmd, "@cari", Bos(filtre.CariKod));
        Metin(cmd, "@plasiyer", Bos(filtre.PlasiyerKod));
        cmd.Parameters.Add("@bas", SqlDbType.DateTime2).Value = (object?)filtre.Baslangic ?? DBNull.Value;
        cmd.Parameters.Add("@bit", SqlDbType.DateTime2).Value = (object?)filtre.Bitis ?? DBNull.Value;
        // Blank filters become NULL and are ignored. The status is upper-cased to match stored
        // values such as BASARILI.
        Metin(cmd, "@durum", Bos(filtre.Durum)?.ToUpperInvariant());
        // Only an explicit true enables this filter; null and false both disable it.
        cmd.Parameters.AddWithValue("@mikro", filtre.SadeceMikroBekleyenler == true);
        cmd.Parameters.AddWithValue("@atla", (Math.Max(1, sayfa) - 1) * Math.Max(1, sayfaBoyut));
        cmd.Parameters.AddWithValue("@boyut", Math.Max(1, sayfaBoyut));

        var toplam = 0;
        var liste = new List<OdemeOzetDto>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (await r.ReadAsync(ct)) toplam = r.GetInt32(0);
        // The count is the first result set and the page is the second. The count must be read
        // before moving on.
        await r.NextResultAsync(ct);
        while (await r.ReadAsync(ct))
        {
            liste.Add(new OdemeOzetDto
            {
                OrderId = r.GetString(0),
                BankaAdi = Str(r, 1),
                CariKod = Str(r, 2) ?? "",
                CariUnvan = Str(r, 3) ?? "",
                PlasiyerKod = Str(r, 4),
                Tutar = r.GetDecimal(5),
                Taksit = r.GetInt32(6),
                Durum = Str(r, 7) ?? "",
                KartSon4 = Str(r, 8),
                KartTipi = Str(r, 9),
                IadeKaynakOrderId = Str(r, 10),
                MikroAktarildi = r.GetBoolean(11),
                IstekZamani = r.GetDateTime(12),
            });
        }
        return (toplam, liste);
    }

    /// <summary>
    /// This only marks durum_3d TIMEOUT and keeps durum HAZIRLANDI. A late callback can therefore
    /// still update the row, and mutabakat still picks TIMEOUT rows up. A row qualifies once
    /// expires_at is more than grace in the past. With a 90-second grace, an expiry at 12:00:00
    /// qualifies after 12:01:30. Grace is cut to whole seconds, and an existing response message is
    /// kept.
    /// </summary>
    public async Task<int> Timeout3dBekleyenleriAsync(TimeSpan grace, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            UPDATE dbo.ODEME_ISLEMLERI
            SET durum_3d = N'TIMEOUT', son_guncelleme = SYSUTCDATETIME(),
                banka_response_msg = ISNULL(banka_response_msg, N'3D oturumu zaman aşımına uğradı.')
            WHERE durum = N'HAZIRLANDI' AND durum_3d = N'BEKLIYOR'
              AND expires_at < DATEADD(SECOND, -@grace, SYSUTCDATETIME());
            """, conn) { CommandTimeout = Zaman };
        cmd.Parameters.AddWithValue("@grace", (int)grace.TotalSeconds);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// The range is half-open. Refunds are counted only when they point at a source order. Each SUM
    /// with ISNULL gives 0 when nothing matches.
    /// </summary>
    public async Task<PosOzetDto> GetOzetAsync(DateTime baslangic, DateTime bitis, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            SELECT
                ISNULL(SUM(CASE WHEN durum = N'BASARILI' THEN 1 END), 0),
                ISNULL(SUM(CASE WHEN durum = N'BASARILI' THEN tutar END), 0),
                ISNULL(SUM(CASE WHEN durum = N'IADE' AND iade_kaynak_order_id IS NOT NULL THEN 1 END), 0),
                ISNULL(SUM(CASE WHEN durum = N'IADE' AND iade_kaynak_order_id IS NOT NULL THEN tutar END), 0),
                ISNULL(SUM(CASE WHEN durum = N'IPTAL' THEN 1 END), 0),
                ISNULL(SUM(CASE WHEN durum = N'IPTAL' THEN tutar END), 0),
                ISNULL(SUM(CASE WHEN durum = N'REDDEDILDI' THEN 1 END), 0),
                ISNULL(SUM(CASE WHEN durum = N'BASARILI' AND mikro_aktarildi = 0 THEN 1 END), 0)
            FROM dbo.ODEME_ISLEMLERI
            WHERE olusturma_t >= @bas AND olusturma_t < @bit;
            """, conn) { CommandTimeout = Zaman };
        cmd.Parameters.Add("@bas", SqlDbType.DateTime2).Value = baslangic;
        cmd.Parameters.Add("@bit", SqlDbType.DateTime2).Value = bitis;
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // An aggregate without GROUP BY always returns one row, so this read always finds one.
        await r.ReadAsync(ct);
        return new PosOzetDto
        {
            Baslangic = baslangic,
            Bitis = bitis,
            BasariliAdet = r.GetInt32(0),
            BasariliTutar = r.GetDecimal(1),
            IadeAdet = r.GetInt32(2),
            IadeTutar = r.GetDecimal(3),
            IptalAdet = r.GetInt32(4),
            IptalTutar = r.GetDecimal(5),
            ReddedilenAdet = r.GetInt32(6),
            MikroBekleyenAdet = r.GetInt32(7),
        };
    }

    // ---------------------------------------------------------------- mutabakat

    /// <summary>
    /// Callback'i gelmemiş (HAZIRLANDI, 3D BEKLIYOR/TIMEOUT) ve sonucu kesinleşmemiş 3D denemeleri;
    /// her denemeden sonra bekleme deneme sayısı kadar büyür.
    /// </summary>
    private const string MutabakatAcikKosul = """
        o.kaynak = N'3D' AND o.durum = N'HAZIRLANDI' AND o.durum_3d IN (N'BEKLIYOR', N'TIMEOUT')
        AND (o.mutabakat_sonuc IS NULL OR o.mutabakat_sonuc = N'BELIRSIZ')
        """;

    public async Task<IReadOnlyList<MutabakatAdayRow>> ListMutabakatAdaylariAsync(
        MutabakatTaramaFiltre filtre, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // This picks open 3D attempts whose age lies between EnAzYas and EnFazlaYas, with fewer
        // than MaxDeneme tries. The wait after the last try grows linearly with the attempt count.
        // With a 60-second step, a row tried once waits 60 s and a row tried three times waits 180
        // s. A row never tried (mutabakat_son_t NULL) is eligible at once. The oldest rows come
        // first, and at most EnFazla rows are returned.
        await using var cmd = new SqlCommand($"""
            SELECT TOP (@enFazla) {AdayKolonlari}
            FROM dbo.ODEME_ISLEMLERI o
            JOIN dbo.BANKA_POS_AYAR b ON b.id = o.banka_pos_ayar_id
            WHERE {MutabakatAcikKosul}
              AND o.olusturma_t <= DATEADD(SECOND, -@enAz, SYSUTCDATETIME())
              AND o.olusturma_t >= DATEADD(SECOND, -@enCok, SYSUTCDATETIME())
              AND ISNULL(o.mutabakat_deneme, 0) < @maxDeneme
              AND (o.mutabakat_son_t IS NULL
                   OR o.mutabakat_son_t <= DATEADD(SECOND, -@adim * ISNULL(o.mutabakat_deneme, 0), SYSUTCDATETIME()))
            ORDER BY o.olusturma_t;
            """, conn) { CommandTimeout = Zaman };
        // TOP needs at least 1, so a zero or negative limit is raised to 1.
        cmd.Parameters.AddWithValue("@enFazla", Math.Max(1, filtre.EnFazla));
        cmd.Parameters.AddWithValue("@enAz", (int)filtre.EnAzYas.TotalSeconds);
        cmd.Parameters.AddWithValue("@enCok", (int)filtre.EnFazlaYas.TotalSeconds);
        cmd.Parameters.AddWithValue("@maxDeneme", filtre.MaxDeneme);
        cmd.Parameters.AddWithValue("@adim", (int)filtre.BackoffAdimi.TotalSeconds);
        return await AdaylariOkuAsync(cmd, ct);
    }

    /// <summary>
    /// This runs whatever the row's state. Every call counts as an attempt for the attempt limit
    /// and the backoff wait in ListMutabakatAdaylariAsync.
    /// </summary>
    public async Task MutabakatSonucKaydetAsync(string orderId, string sonuc, string? hamCevap, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            UPDATE dbo.ODEME_ISLEMLERI
            SET mutabakat_sonuc = @sonuc, mutabakat_ham_cevap = @ham,
                mutabakat_deneme = ISNULL(mutabakat_deneme, 0) + 1, mutabakat_son_t = SYSUTCDATETIME()
            WHERE order_id = @o;
            """, conn) { CommandTimeout = Zaman };
        cmd.Parameters.AddWithValue("@o", orderId);
        cmd.Parameters.AddWithValue("@sonuc", sonuc);
        Metin(cmd, "@ham", hamCevap);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Yalnız hâlâ HAZIRLANDI olan satır onaylıya çekilir; callback önce geldiyse false.</summary>
    public async Task<bool> MutabakatOnayliyaCekAsync(MutabakatOnayRow row, CancellationToken ct = default)
    {
        // The HAZIRLANDI guard makes this and Update3dCallbackAsync mutually exclusive: whichever
        // updates first wins, and the other affects 0 rows.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            UPDATE dbo.ODEME_ISLEMLERI
            SET durum = N'BASARILI', durum_3d = N'DOGRULANDI', banka_auth_code = @auth,
                banka_trans_id = @trans, banka_host_ref_num = @host, banka_proc_return_code = @proc,
                banka_response_msg = @msg, banka_raw_response = @raw, mutabakat_sonuc = N'ONAYLI',
                mutabakat_deneme = ISNULL(mutabakat_deneme, 0) + 1, mutabakat_son_t = SYSUTCDATETIME(),
                cevap_zamani = SYSUTCDATETIME(), son_guncelleme = SYSUTCDATETIME()
            WHERE order_id = @o AND durum = N'HAZIRLANDI';
            """, conn) { CommandTimeout = Zaman };
        cmd.Parameters.AddWithValue("@o", row.OrderId);
        Metin(cmd, "@auth", row.BankaAuthCode);
        Metin(cmd, "@trans", row.BankaTransId);
        Metin(cmd, "@host", row.BankaHostRefNum);
        Metin(cmd, "@proc", row.BankaProcReturnCode);
        Metin(cmd, "@msg", row.BankaResponseMsg);
        Metin(cmd, "@raw", row.BankaRawResponse);
        return await cmd.ExecuteNonQueryAsync(ct) > 0;
    }

    /// <summary>Tanı taraması: penceredeki başarıya ulaşmamış tahsilat denemeleri (iadeler hariç).</summary>
    public async Task<IReadOnlyList<MutabakatAdayRow>> ListMutabakatTaniAdaylariAsync(
        DateTime enEskiUtc, DateTime enYeniUtc, int enFazla, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand($"""
            SELECT TOP (@enFazla) {AdayKolonlari}
            FROM dbo.ODEME_ISLEMLERI o
            JOIN dbo.BANKA_POS_AYAR b ON b.id = o.banka_pos_ayar_id
            WHERE o.iade_kaynak_order_id IS NULL
              AND o.durum IN (N'HAZIRLANDI', N'REDDEDILDI')
              AND o.olusturma_t >= @bas AND o.olusturma_t <= @bit
            ORDER BY o.olusturma_t DESC;
            """, conn) { CommandTimeout = Zaman };
        cmd.Parameters.AddWithValue("@enFazla", Math.Max(1, enFazla));
        cmd.Parameters.Add("@bas", SqlDbType.DateTime2).Value = enEskiUtc;
        cmd.Parameters.Add("@bit", SqlDbType.DateTime2).Value = enYeniUtc;
        return await AdaylariOkuAsync(cmd, ct);
    }

    public async Task<MutabakatDikkatOzeti> MutabakatDikkatOzetiAsync(int maxDeneme, TimeSpan enFazlaYas, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            SELECT
                ISNULL(SUM(CASE WHEN o.mutabakat_sonuc = N'DESTEKLENMIYOR' THEN 1 END), 0),
                ISNULL(SUM(CASE WHEN o.mutabakat_sonuc = N'DESTEKLENMIYOR' THEN o.tutar END), 0),
                ISNULL(SUM(CASE WHEN o.mutabakat_sonuc = N'BELIRSIZ' AND o.mutabakat_deneme >= @max THEN 1 END), 0),
                ISNULL(SUM(CASE WHEN o.mutabakat_sonuc = N'BELIRSIZ' AND o.mutabakat_deneme >= @max THEN o.tutar END), 0),
                ISNULL(SUM(CASE WHEN (o.mutabakat_sonuc IS NULL OR o.mutabakat_sonuc = N'BELIRSIZ')
                                 AND ISNULL(o.mutabakat_deneme, 0) < @max
                                 AND o.olusturma_t < DATEADD(SECOND, -@yas, SYSUTCDATETIME()) THEN 1 END), 0),
                ISNULL(SUM(CASE WHEN (o.mutabakat_sonuc IS NULL OR o.mutabakat_sonuc = N'BELIRSIZ')
                                 AND ISNULL(o.mutabakat_deneme, 0) < @max
                                 AND o.olusturma_t < DATEADD(SECOND, -@yas, SYSUTCDATETIME()) THEN o.tutar END), 0)
            FROM dbo.ODEME_ISLEMLERI o
            WHERE o.kaynak = N'3D' AND o.durum = N'HAZIRLANDI' AND o.durum_3d IN (N'BEKLIYOR', N'TIMEOUT');
            """, conn) { CommandTimeout = Zaman };
        cmd.Parameters.AddWithValue("@max", maxDeneme);
        cmd.Parameters.AddWithValue("@yas", (int)enFazlaYas.TotalSeconds);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        await r.ReadAsync(ct);
        return new MutabakatDikkatOzeti(r.GetInt32(0), r.GetDecimal(1), r.GetInt32(2), r.GetDecimal(3),
            r.GetInt32(4), r.GetDecimal(5));
    }

    /// <summary>
    /// The column order must match the ordinals in AdaylariOkuAsync, which both scans share.
    /// </summary>
    private const string AdayKolonlari = """
        o.order_id, o.banka_pos_ayar_id, b.altyapi, b.banka_kodu, o.tutar, o.durum, o.olusturma_t,
        ISNULL(o.mutabakat_deneme, 0), o.cari_kod, o.cari_unvan
        """;

    private static async Task<IReadOnlyList<MutabakatAdayRow>> AdaylariOkuAsync(SqlCommand cmd, CancellationToken ct)
    {
        var liste = new List<MutabakatAdayRow>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            liste.Add(new MutabakatAdayRow(r.GetString(0), r.GetInt32(1), r.GetString(2), r.GetString(3),
                r.GetDecimal(4), r.GetString(5), r.GetDateTime(6), r.GetInt32(7), Str(r, 8), Str(r, 9)));
        }
        return liste;
    }

    // ---------------------------------------------------------------- Mikro makbuzu

    public async Task<bool> MikroAktarildiIsaretleAsync(string orderId, string makbuzSeri, string makbuzNo, CancellationToken ct = default)
    {
        // Only a BASARILI row is marked; otherwise this returns false.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            UPDATE dbo.ODEME_ISLEMLERI
            SET mikro_aktarildi = 1, mikro_makbuz_seri = @seri, mikro_makbuz_no = @no,
                mikro_aktarim_t = SYSUTCDATETIME(), son_guncelleme = SYSUTCDATETIME()
            WHERE order_id = @o AND durum = N'BASARILI';
            """, conn) { CommandTimeout = Zaman };
        cmd.Parameters.AddWithValue("@o", orderId);
        cmd.Parameters.AddWithValue("@seri", makbuzSeri);
        cmd.Parameters.AddWithValue("@no", makbuzNo);
        return await cmd.ExecuteNonQueryAsync(ct) > 0;
    }

    /// <summary>
    /// Başarılı tahsilat için Mikro'ya kredi kartı tahsilat makbuzu (seri TS, cinsi 19) yazar ve
    /// satırı aktarıldı işaretler — tek işlemde. Zaten aktarılmışsa ya da bankanın Mikro kasa/banka
    /// kodu (mikro_kasa_hizkod) yoksa null döner. Açıklama "KKn" ile taksit sayısını taşır.
    /// </summary>
    public async Task<string> CreateMikroTahsilatMakbuzuAsync(string orderId, DateTime? islemTarihiUtc = null, CancellationToken ct = default)
    {
        // The value list is pasted into the batch below, so any variable it refers to must be one
        // declared there, with the same name.
        var (cha, chaDeger, _, _, _, _, _) = TahsilatMakbuzRepository.KolonListeleri();
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // XACT_ABORT makes any runtime error roll back the whole transaction, so a receipt row is
        // never left without the payment row being marked. UPDLOCK/HOLDLOCK on the payment row
        // serializes concurrent calls for the same order. The second caller then sees
        // mikro_aktarildi = 1 and gets NULL instead of a second receipt. The same hints on the
        // MAX(cha_evrakno_sira) read stop two receipts in series TS from taking the same number;
        // an empty series starts at 1. @now shifts the UTC time by 3 hours before the day is
        // taken. @vade packs that day as YYYYMMDD, for example 2001, 2, 3 gives 20010203. The
        // description pads the instalment count to two digits: taksit 3 gives "KK03 POS " followed
        // by the order id, cut to 127 characters.
        await using var cmd = new SqlCommand($"""
            SET XACT_ABORT ON;
            SET NOCOUNT ON;
            BEGIN TRAN;

            DECLARE @cari nvarchar(40), @tutar float, @taksit int, @kasa nvarchar(25), @srm nvarchar(25),
                    @satici nvarchar(25), @kul int, @durum nvarchar(20), @aktarildi bit, @zaman datetime2;
            SELECT @cari = o.cari_kod, @tutar = o.tutar, @taksit = o.taksit,
                   @kasa = LTRIM(RTRIM(ISNULL(b.mikro_kasa_hizkod, N''))), @srm = ISNULL(o.srmrk_kodu, N''),
                   @satici = LEFT(ISNULL(c.cari_temsilci_kodu, N''), 25), @kul = o.kullanici_id,
                   @durum = o.durum, @aktarildi = o.mikro_aktarildi,
                   @zaman = ISNULL(@islemUtc, ISNULL(o.cevap_zamani, o.olusturma_t))
            FROM dbo.ODEME_ISLEMLERI o WITH (UPDLOCK, HOLDLOCK)
            JOIN dbo.BANKA_POS_AYAR b ON b.id = o.banka_pos_ayar_id
            LEFT JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = o.cari_kod
            WHERE o.order_id = @o;

            IF @durum IS NULL OR @durum <> N'BASARILI' OR @aktarildi = 1 OR @kasa = N''
            BEGIN ROLLBACK TRAN; SELECT CAST(NULL AS int); RETURN; END;

            DECLARE @seri nvarchar(20) = N'{MakbuzSeri}';
            DECLARE @now datetime = DATEADD(HOUR, 3, @zaman);
            DECLARE @gun datetime = CAST(CAST(@now AS date) AS datetime);
            DECLARE @vade int = YEAR(@gun) * 10000 + MONTH(@gun) * 100 + DAY(@gun);
            DECLARE @mu smallint = ISNULL((SELECT mikro_kullanici_no FROM dbo.APP_KULLANICILAR WHERE id = @kul), 0);
            DECLARE @guid uniqueidentifier = NEWID();
            DECLARE @satirNo int = 0, @fisSira int = 0, @cinsi int = 19;
            DECLARE @trefno nvarchar(40) = N'';
            DECLARE @aciklama nvarchar(127) = LEFT(N'KK' + RIGHT(N'0' + CAST(@taksit AS nvarchar(2)), 2) + N' POS ' + @o, 127);

            DECLARE @sira int;
            SELECT @sira = ISNULL(MAX(cha_evrakno_sira), 0) + 1
            FROM dbo.CARI_HESAP_HAREKETLERI WITH (UPDLOCK, HOLDLOCK)
            WHERE cha_evrakno_seri = @seri AND cha_evrak_tip = 1;

            INSERT INTO dbo.CARI_HESAP_HAREKETLERI ({cha})
            VALUES ({chaDeger});

            UPDATE dbo.ODEME_ISLEMLERI
            SET mikro_aktarildi = 1, mikro_makbuz_seri = @seri, mikro_makbuz_no = CAST(@sira AS nvarchar(20)),
                mikro_makbuz_guid = @guid, mikro_aktarim_t = SYSUTCDATETIME(), son_guncelleme = SYSUTCDATETIME()
            WHERE order_id = @o;

            COMMIT TRAN;
            SELECT @sira;
            """, conn) { CommandTimeout = 60 };
        // When islemTarihiUtc is null, the receipt time falls back to the bank answer time, then
        // to the creation time.
        cmd.Parameters.AddWithValue("@o", orderId);
        cmd.Parameters.Add("@islemUtc", SqlDbType.DateTime2).Value = (object?)islemTarihiUtc ?? DBNull.Value;
        var sira = await cmd.ExecuteScalarAsync(ct);
        // When no receipt was written, callers get null despite the non-nullable return type.
        return sira is null or DBNull ? null! : Convert.ToString(sira, CultureInfo.InvariantCulture)!;
    }

    /// <summary>
    /// İptal/tam iade: tahsilatın makbuz satırı silinir. Kilitli ya da muhasebeleşmiş satıra
    /// dokunulmaz; kayıtlı guid ile tek satır bulunamazsa yabancı satır silinmesin diye bırakılır.
    /// </summary>
    public async Task<MakbuzGeriAlSonuc> MakbuzGeriAlAsync(string orderId, CancellationToken ct = default)
        => await MakbuzIsleAsync(orderId, tamIade: true, ct) switch
        {
            MakbuzGuncelleSonuc.Silindi => MakbuzGeriAlSonuc.Silindi,
            MakbuzGuncelleSonuc.Muhasebelesmis => MakbuzGeriAlSonuc.Muhasebelesmis,
            MakbuzGuncelleSonuc.PortfoyBelirsiz => MakbuzGeriAlSonuc.PortfoyBelirsiz,
            _ => MakbuzGeriAlSonuc.MakbuzYok,
        };

    /// <summary>Kısmi iade: makbuz, başarılı iadeler düşülmüş kalan tutara indirilir; kalan yoksa silinir.</summary>
    public Task<MakbuzGuncelleSonuc> MakbuzKalanaGuncelleAsync(string orderId, CancellationToken ct = default)
        => MakbuzIsleAsync(orderId, tamIade: false, ct);

    /// <summary>
    /// The batch returns a code that the switch below maps: 0 means not transferred, 4 means no
    /// single matching receipt row, 3 means the row is locked or already on a journal voucher
    /// (cha_fis_sirano &gt; 0), 2 means deleted, 1 means reduced. Every early exit rolls back, so
    /// nothing changes unless exactly one unlocked row is found. When no guid was stored, the row
    /// is matched by series and number only. For a partial refund, kalan = tutar minus all IADE
    /// refunds of this order. For example, 1000 with refunds of 300 and 200 leaves 500. Refunds
    /// totalling 1000 or more delete the row and clear mikro_aktarildi, but leave the stored series
    /// and number on the payment.
    /// </summary>
    private async Task<MakbuzGuncelleSonuc> MakbuzIsleAsync(string orderId, bool tamIade, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            SET XACT_ABORT ON;
            SET NOCOUNT ON;
            BEGIN TRAN;

            DECLARE @seri nvarchar(20), @no nvarchar(20), @guid uniqueidentifier, @tutar decimal(18,2), @aktarildi bit;
            SELECT @seri = mikro_makbuz_seri, @no = mikro_makbuz_no, @guid = mikro_makbuz_guid,
                   @tutar = tutar, @aktarildi = mikro_aktarildi
            FROM dbo.ODEME_ISLEMLERI WITH (UPDLOCK, HOLDLOCK) WHERE order_id = @o;

            IF ISNULL(@aktarildi, 0) = 0 BEGIN ROLLBACK TRAN; SELECT 0; RETURN; END;

            DECLARE @adet int, @kilitli int;
            SELECT @adet = COUNT(*), @kilitli = SUM(CASE WHEN cha_kilitli = 1 OR cha_fis_sirano > 0 THEN 1 ELSE 0 END)
            FROM dbo.CARI_HESAP_HAREKETLERI
            WHERE cha_evrak_tip = 1 AND cha_cinsi = 19 AND cha_evrakno_seri = @seri
              AND cha_evrakno_sira = TRY_CONVERT(int, @no) AND (@guid IS NULL OR cha_Guid = @guid);

            IF @adet <> 1 BEGIN ROLLBACK TRAN; SELECT 4; RETURN; END;
            IF @kilitli > 0 BEGIN ROLLBACK TRAN; SELECT 3; RETURN; END;

            DECLARE @kalan decimal(18,2) = CASE WHEN @tamIade = 1 THEN 0 ELSE @tutar - ISNULL(
                (SELECT SUM(tutar) FROM dbo.ODEME_ISLEMLERI WHERE iade_kaynak_order_id = @o AND durum = N'IADE'), 0) END;

            IF @kalan <= 0
            BEGIN
                DELETE FROM dbo.CARI_HESAP_HAREKETLERI
                WHERE cha_evrak_tip = 1 AND cha_cinsi = 19 AND cha_evrakno_seri = @seri
                  AND cha_evrakno_sira = TRY_CONVERT(int, @no) AND (@guid IS NULL OR cha_Guid = @guid);
                UPDATE dbo.ODEME_ISLEMLERI SET mikro_aktarildi = 0, son_guncelleme = SYSUTCDATETIME()
                WHERE order_id = @o;
                COMMIT TRAN; SELECT 2; RETURN;
            END;

            UPDATE dbo.CARI_HESAP_HAREKETLERI
            SET cha_meblag = @kalan, cha_aratoplam = @kalan, cha_lastup_date = DATEADD(HOUR, 3, SYSUTCDATETIME())
            WHERE cha_evrak_tip = 1 AND cha_cinsi = 19 AND cha_evrakno_seri = @seri
              AND cha_evrakno_sira = TRY_CONVERT(int, @no) AND (@guid IS NULL OR cha_Guid = @guid);
            COMMIT TRAN;
            SELECT 1;
            """, conn) { CommandTimeout = 60 };
        cmd.Parameters.AddWithValue("@o", orderId);
        cmd.Parameters.AddWithValue("@tamIade", tamIade);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct)) switch
        {
            1 => MakbuzGuncelleSonuc.Guncellendi,
            2 => MakbuzGuncelleSonuc.Silindi,
            3 => MakbuzGuncelleSonuc.Muhasebelesmis,
            4 => MakbuzGuncelleSonuc.PortfoyBelirsiz,
            _ => MakbuzGuncelleSonuc.MakbuzYok,
        };
    }

    /// <summary>
    /// Portal müşterisinin (rol musteri) kart ödemesinin bildirim özeti; portal dışı ya da bilinmeyen
    /// order için null.
    /// </summary>
    public async Task<PortalKartOdemeOzeti> PortalKartOdemeOzetiAsync(string orderId, CancellationToken ct = default)
    {
        // Joining on role musteri makes non-portal orders return no row, and so null. The stored
        // title falls back to the cari card when it is NULL or empty. A makbuz number that is not
        // numeric comes back as null.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            SELECT o.cari_kod, ISNULL(NULLIF(o.cari_unvan, N''), c.cari_unvan1), o.tutar, o.taksit,
                   NULLIF(LTRIM(RTRIM(c.cari_temsilci_kodu)), N''), o.mikro_makbuz_seri,
                   TRY_CONVERT(int, o.mikro_makbuz_no)
            FROM dbo.ODEME_ISLEMLERI o
            JOIN dbo.APP_KULLANICILAR k ON k.id = o.kullanici_id AND k.rol = N'musteri'
            LEFT JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = o.cari_kod
            WHERE o.order_id = @o AND o.durum = N'BASARILI';
            """, conn) { CommandTimeout = Zaman };
        cmd.Parameters.AddWithValue("@o", orderId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) return null!;
        return new PortalKartOdemeOzeti(Str(r, 0) ?? "", Str(r, 1) ?? "", r.GetDecimal(2), r.GetInt32(3),
            Str(r, 4), Str(r, 5), r.IsDBNull(6) ? null : r.GetInt32(6));
    }

    // ---------------------------------------------------------------- BIN

    /// <summary>
    /// BIN tablosunda önce 8 haneli, yoksa 6 haneli önek aranır; kayıt yoksa null. Kartı basan
    /// bankanın aktif POS'u varsa AcquirerAktif.
    /// </summary>
    public async Task<BinKaydiRow> BinBulAsync(string bin8, CancellationToken ct = default)
    {
        // ORDER BY LEN(bin) DESC prefers the 8-digit match over the 6-digit one. A bin of 6
        // characters or fewer is bound to both parameters unchanged.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            SELECT TOP 1 p.banka_adi, p.banka_kodu, p.kart_tipi, p.kart_kategori, p.logo_dosya,
                   CASE WHEN EXISTS (SELECT 1 FROM dbo.BANKA_POS_AYAR a
                                     WHERE a.banka_kodu = p.banka_kodu AND a.aktif = 1) THEN 1 ELSE 0 END
            FROM dbo.APP_POS_BIN p
            WHERE p.bin IN (@b8, @b6)
            ORDER BY LEN(p.bin) DESC;
            """, conn) { CommandTimeout = Zaman };
        cmd.Parameters.AddWithValue("@b8", bin8);
        cmd.Parameters.AddWithValue("@b6", bin8.Length > 6 ? bin8[..6] : bin8);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) return null!;
        return new BinKaydiRow(Str(r, 0), Str(r, 1), Str(r, 2), Str(r, 3), Str(r, 4), r.GetInt32(5) == 1);
    }

    /// <summary>
    /// [binLo, binHi] aralığıyla kesişen katalog aralıkları. Katalog sorgulanamazsa (tablo yok)
    /// false; eşleşme yoksa (true, null). Kısmi önekte banka ve kategori sayıları döner.
    /// </summary>
    public async Task<(bool, BinAralikSonucRow)> BinAralikBulAsync(int binLo, int binHi, CancellationToken ct = default)
    {
        // Among all catalog ranges overlapping [binLo, binHi], the narrowest wins, with ties going
        // to the lowest start. For example, [100,199] and [150,159] both overlap [150,155], and
        // [150,159] (width 9) is chosen. The two counts are taken over every overlapping range, so
        // a value above 1 means the prefix still spans several banks or categories. Errors 208 and
        // 207 mean the catalog table or a column is not there. Other SQL errors propagate.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            WITH k AS (
                SELECT a.bin_min, a.bin_max, a.kart_semasi, a.kart_kategori, a.marka, a.banka_ad,
                       e.banka_kodu, e.logo_dosya
                FROM dbo.APP_POS_BIN_ARALIK a
                LEFT JOIN dbo.APP_POS_BANKA_EFT e ON e.eft_kod = a.banka_eft_kod
                WHERE a.bin_min <= @hi AND a.bin_max >= @lo
            )
            SELECT TOP 1 k.banka_ad, k.banka_kodu, k.kart_semasi, k.kart_kategori, k.marka, k.logo_dosya,
                   CASE WHEN EXISTS (SELECT 1 FROM dbo.BANKA_POS_AYAR p
                                     WHERE p.banka_kodu = k.banka_kodu AND p.aktif = 1) THEN 1 ELSE 0 END,
                   (SELECT COUNT(DISTINCT banka_ad) FROM k),
                   (SELECT COUNT(DISTINCT kart_kategori) FROM k)
            FROM k
            ORDER BY k.bin_max - k.bin_min, k.bin_min;
            """, conn) { CommandTimeout = Zaman };
        cmd.Parameters.AddWithValue("@lo", binLo);
        cmd.Parameters.AddWithValue("@hi", binHi);
        try
        {
            await using var r = await cmd.ExecuteReaderAsync(ct);
            if (!await r.ReadAsync(ct)) return (true, null!);
            return (true, new BinAralikSonucRow(Str(r, 0) ?? "", Str(r, 1) ?? "", Str(r, 2), Str(r, 3) ?? "",
                Str(r, 4) ?? "", Str(r, 5), r.GetInt32(6) == 1, r.GetInt32(7), r.GetInt32(8)));
        }
        catch (SqlException ex) when (ex.Number is 208 or 207)
        {
            return (false, null!);
        }
    }

    /// <summary>
    /// Gelen aralık listesini tabloyla birleştirir (BinMin+BinMax anahtar): yeniler eklenir,
    /// değişenler güncellenir, listede olmayanlar silinir — tek işlemde.
    /// </summary>
    public async Task<BinAralikMergeSonuc> BinAraliklariMergeAsync(IReadOnlyList<BinAralikRow> satirlar, CancellationToken ct = default)
    {
        // SqlBulkCopy is used without column mappings, so it maps by position. These columns must
        // match #bin in both order and type. A NULL KartNoUzunluk is written as DBNull.
        var tablo = new DataTable();
        tablo.Columns.Add("bin_min", typeof(int));
        tablo.Columns.Add("bin_max", typeof(int));
        tablo.Columns.Add("kart_semasi", typeof(string));
        tablo.Columns.Add("kart_kategori", typeof(string));
        tablo.Columns.Add("kart_segment", typeof(string));
        tablo.Columns.Add("banka_eft_kod", typeof(int));
        tablo.Columns.Add("banka_ad", typeof(string));
        tablo.Columns.Add("marka", typeof(string));
        tablo.Columns.Add("kart_no_uzunluk", typeof(byte));
        foreach (var s in satirlar)
            tablo.Rows.Add(s.BinMin, s.BinMax, s.KartSemasi, s.KartKategori, s.KartSegment, s.BankaEftKod,
                s.BankaAd, s.Marka, (object?)s.KartNoUzunluk ?? DBNull.Value);

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // The temp table, bulk copy and MERGE share this connection and transaction. #bin lives
        // only on this connection, and SqlBulkCopy must be given the transaction to write inside
        // it. If anything throws before CommitAsync, disposing the transaction rolls it all back.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        await using (var olustur = new SqlCommand("""
            CREATE TABLE #bin (bin_min int NOT NULL, bin_max int NOT NULL, kart_semasi nvarchar(20),
                kart_kategori nvarchar(20), kart_segment nvarchar(40), banka_eft_kod int,
                banka_ad nvarchar(100), marka nvarchar(60), kart_no_uzunluk tinyint);
            """, conn, tx))
        {
            await olustur.ExecuteNonQueryAsync(ct);
        }
        using (var kopya = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, tx) { DestinationTableName = "#bin" })
        {
            await kopya.WriteToServerAsync(tablo, ct);
        }
        await using var cmd = new SqlCommand("""
            DECLARE @islem TABLE (a nvarchar(10));
            MERGE dbo.APP_POS_BIN_ARALIK AS t
            USING (SELECT DISTINCT * FROM #bin) AS s ON t.bin_min = s.bin_min AND t.bin_max = s.bin_max
            WHEN MATCHED AND (ISNULL(t.kart_semasi, N'') <> ISNULL(s.kart_semasi, N'')
                           OR ISNULL(t.kart_kategori, N'') <> ISNULL(s.kart_kategori, N'')
                           OR ISNULL(t.kart_segment, N'') <> ISNULL(s.kart_segment, N'')
                           OR ISNULL(t.banka_eft_kod, -1) <> ISNULL(s.banka_eft_kod, -1)
                           OR ISNULL(t.banka_ad, N'') <> ISNULL(s.banka_ad, N'')
                           OR ISNULL(t.marka, N'') <> ISNULL(s.marka, N'')
                           OR ISNULL(t.kart_no_uzunluk, 0) <> ISNULL(s.kart_no_uzunluk, 0)) THEN
                UPDATE SET kart_semasi = s.kart_semasi, kart_kategori = s.kart_kategori,
                           kart_segment = s.kart_segment, banka_eft_kod = s.banka_eft_kod,
                           banka_ad = s.banka_ad, marka = s.marka, kart_no_uzunluk = s.kart_no_uzunluk,
                           guncelleme_t = SYSUTCDATETIME()
            WHEN NOT MATCHED BY TARGET THEN
                INSERT (bin_min, bin_max, kart_semasi, kart_kategori, kart_segment, banka_eft_kod,
                        banka_ad, marka, kart_no_uzunluk)
                VALUES (s.bin_min, s.bin_max, s.kart_semasi, s.kart_kategori, s.kart_segment,
                        s.banka_eft_kod, s.banka_ad, s.marka, s.kart_no_uzunluk)
            WHEN NOT MATCHED BY SOURCE THEN DELETE
            OUTPUT $action INTO @islem;
            SELECT ISNULL(SUM(CASE WHEN a = N'INSERT' THEN 1 END), 0),
                   ISNULL(SUM(CASE WHEN a = N'UPDATE' THEN 1 END), 0),
                   ISNULL(SUM(CASE WHEN a = N'DELETE' THEN 1 END), 0)
            FROM @islem;
            DROP TABLE #bin;
            """, conn, tx) { CommandTimeout = 120 };
        int eklenen, guncellenen, silinen;
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            await r.ReadAsync(ct);
            (eklenen, guncellenen, silinen) = (r.GetInt32(0), r.GetInt32(1), r.GetInt32(2));
        }
        // The reader is disposed before commit, since a transaction cannot commit while a reader
        // is still open on the connection.
        await tx.CommitAsync(ct);
        return new BinAralikMergeSonuc(eklenen, guncellenen, silinen);
    }

    public async Task BinSenkronLogYazAsync(BkmBinSenkronSonuc sonuc, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            INSERT INTO dbo.APP_POS_BIN_SENKRON
                (durum, gelen_kayit, eklenen, guncellenen, silinen, mesaj, sure_ms, cagri_yapildi)
            VALUES (@durum, @gelen, @eklenen, @guncellenen, @silinen, LEFT(@mesaj, 1000), @sure, @cagri);
            """, conn) { CommandTimeout = Zaman };
        cmd.Parameters.AddWithValue("@durum", sonuc.Durum);
        cmd.Parameters.AddWithValue("@gelen", sonuc.GelenKayit);
        cmd.Parameters.AddWithValue("@eklenen", sonuc.Eklenen);
        cmd.Parameters.AddWithValue("@guncellenen", sonuc.Guncellenen);
        cmd.Parameters.AddWithValue("@silinen", sonuc.Silinen);
        Metin(cmd, "@mesaj", sonuc.Mesaj);
        cmd.Parameters.AddWithValue("@sure", sonuc.SureMs);
        cmd.Parameters.AddWithValue("@cagri", sonuc.CagriYapildi);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Son deneme yalnız BKM'ye gerçekten gidilen denemelerden okunur (kota).</summary>
    public async Task<BinSenkronDurumRow> BinSenkronDurumAsync(CancellationToken ct = default)
    {
        // OBJECT_ID lets this report on a database where the tables do not exist yet. The MAX
        // query is dynamic, so it is only compiled when the log table exists.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            DECLARE @aralik bit = CASE WHEN OBJECT_ID(N'dbo.APP_POS_BIN_ARALIK', N'U') IS NULL THEN 0 ELSE 1 END;
            DECLARE @log bit = CASE WHEN OBJECT_ID(N'dbo.APP_POS_BIN_SENKRON', N'U') IS NULL THEN 0 ELSE 1 END;
            DECLARE @son datetime2 = NULL;
            IF @log = 1
                EXEC sp_executesql N'SELECT @s = MAX(olusturma_t) FROM dbo.APP_POS_BIN_SENKRON WHERE cagri_yapildi = 1;',
                    N'@s datetime2 OUTPUT', @s = @son OUTPUT;
            SELECT @aralik, @log, @son;
            """, conn) { CommandTimeout = Zaman };
        await using var r = await cmd.ExecuteReaderAsync(ct);
        await r.ReadAsync(ct);
        return new BinSenkronDurumRow(r.GetBoolean(0), r.GetBoolean(1), r.IsDBNull(2) ? null : r.GetDateTime(2));
    }

    // ---------------------------------------------------------------- komisyon dahil

    /// <summary>
    /// Komisyonun müşteriye yansıtıldığı taksitler: cari ayarı, yoksa kullanıcı ayarı, yoksa genel
    /// ayar; hiçbiri yoksa "yok". Oran, bankanın Mikro koduna bağlı komisyon tablosundan okunur.
    /// </summary>
    public async Task<(bool, decimal)> ResolveKomisyonDahilAsync(string cariKod, int kullaniciId, int taksit, int bankaPosAyarId,
        CancellationToken ct = default)
    {
        // An instalment above the bank's listed maximum, or with a rate of 0 or no rate, yields
        // (false, 0) even if it is marked as commission-included.
        var cozum = await GetKomisyonDahilTaksitlerAsync(cariKod, kullaniciId, bankaPosAyarId, ct);
        var satir = cozum.Taksitler.FirstOrDefault(t => t.Taksit == taksit);
        return satir is { KomisyonDahil: true, Oran: > 0 } ? (true, satir.Oran) : (false, 0m);
    }

    public async Task<KomisyonDahilCozumDto> GetKomisyonDahilTaksitlerAsync(string cariKod, int kullaniciId, int bankaPosAyarId,
        CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            SELECT b.max_taksit, k.oran1, k.oran2, k.oran3, k.oran4, k.oran5, k.oran6, k.oran7, k.oran8, k.oran9
            FROM dbo.BANKA_POS_AYAR b
            LEFT JOIN dbo.APP_POS_KOMISYON k ON k.banka_kod = b.mikro_kasa_hizkod
            WHERE b.id = @banka;

            SELECT scope_tip, taksitler
            FROM dbo.APP_POS_KOMISYON_DAHIL
            WHERE configured = 1
              AND ((scope_tip = N'C' AND scope_deger = @cari)
                OR (scope_tip = N'K' AND scope_deger = @kul)
                OR scope_tip = N'G');
            """, conn) { CommandTimeout = Zaman };
        cmd.Parameters.AddWithValue("@banka", bankaPosAyarId);
        cmd.Parameters.AddWithValue("@cari", cariKod ?? "");
        // scope_deger is text, so the user id is compared as its invariant string form.
        cmd.Parameters.AddWithValue("@kul", kullaniciId.ToString(CultureInfo.InvariantCulture));

        var max = 0;
        var oranlar = new decimal?[9];
        var ayarlar = new Dictionary<string, string>(StringComparer.Ordinal);
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            if (await r.ReadAsync(ct))
            {
                // Only oran1 to oran9 exist, so the maximum is capped at 9; max_taksit 12 lists
                // instalments 1 to 9. An unknown bank id leaves max at 0 and the list empty. A
                // bank with no commission row gets rate 0 for every instalment.
                max = Math.Min(r.GetInt32(0), oranlar.Length);
                for (var i = 0; i < oranlar.Length; i++)
                    oranlar[i] = r.IsDBNull(i + 1) ? null : r.GetDecimal(i + 1);
            }
            await r.NextResultAsync(ct);
            while (await r.ReadAsync(ct)) ayarlar[r.GetString(0)] = Str(r, 1) ?? "";
        }

        // The precedence is cari, then user, then general. Rows with configured = 0 are filtered
        // out in SQL, so an unconfigured cari row falls through to the user or general setting.
        var (kaynak, csv) = ayarlar.TryGetValue("C", out var c) ? ("cari", c)
            : ayarlar.TryGetValue("K", out var k) ? ("kullanici", k)
            : ayarlar.TryGetValue("G", out var g) ? ("global", g)
            : ("yok", "");
        // TaksitListesi drops empty, non-numeric, signed and non-positive entries: "2, x,-1,4"
        // gives {2, 4}.
        var dahil = TaksitListesi(csv);
        return new KomisyonDahilCozumDto
        {
            MaxTaksit = max,
            Kaynak = kaynak,
            Taksitler = Enumerable.Range(1, max).Select(t => new KomisyonDahilTaksitDurumDto
            {
                Taksit = t,
                KomisyonDahil = dahil.Contains(t),
                Oran = oranlar[t - 1] ?? 0m,
            }).ToList(),
        };
    }

    /// <summary>
    /// The maximum is the largest max_taksit among active banks, capped at 9, and with no active
    /// bank it is 0, so no rates are listed. Each rate is the highest value for that instalment
    /// across all commission rows.
    /// </summary>
    public async Task<KomisyonDahilAyarlarDto> GetKomisyonDahilAyarlarAsync(CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            SELECT ISNULL(MAX(max_taksit), 0) FROM dbo.BANKA_POS_AYAR WHERE aktif = 1;

            SELECT MAX(oran1), MAX(oran2), MAX(oran3), MAX(oran4), MAX(oran5), MAX(oran6), MAX(oran7),
                   MAX(oran8), MAX(oran9)
            FROM dbo.APP_POS_KOMISYON;

            SELECT d.scope_tip, d.scope_deger, d.taksitler, d.configured,
                   CASE d.scope_tip WHEN N'K' THEN u.ad_soyad WHEN N'C' THEN c.cari_unvan1 END
            FROM dbo.APP_POS_KOMISYON_DAHIL d
            LEFT JOIN dbo.APP_KULLANICILAR u ON d.scope_tip = N'K' AND CAST(u.id AS nvarchar(40)) = d.scope_deger
            LEFT JOIN dbo.CARI_HESAPLAR c ON d.scope_tip = N'C' AND c.cari_kod = d.scope_deger
            ORDER BY d.scope_tip, d.scope_deger;
            """, conn) { CommandTimeout = Zaman };
        var max = 0;
        var oranlar = new List<decimal>();
        IReadOnlyList<int> global = Array.Empty<int>();
        var kullanicilar = new List<KomisyonDahilScopeAyarDto>();
        var cariler = new List<KomisyonDahilScopeAyarDto>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (await r.ReadAsync(ct)) max = Math.Min(r.GetInt32(0), 9);
        await r.NextResultAsync(ct);
        if (await r.ReadAsync(ct))
            for (var i = 0; i < max; i++) oranlar.Add(r.IsDBNull(i) ? 0m : r.GetDecimal(i));
        await r.NextResultAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var ayar = new KomisyonDahilScopeAyarDto
            {
                Deger = r.GetString(1),
                Ad = Str(r, 4) ?? r.GetString(1),
                Taksitler = TaksitListesi(Str(r, 2)).Order().ToList(),
                Configured = r.GetBoolean(3),
            };
            switch (r.GetString(0))
            {
                // An unconfigured general row is reported as an empty list, matching its being
                // ignored in GetKomisyonDahilTaksitlerAsync.
                case "G": global = ayar.Configured ? ayar.Taksitler : Array.Empty<int>(); break;
                case "K": kullanicilar.Add(ayar); break;
                case "C": cariler.Add(ayar); break;
            }
        }
        return new KomisyonDahilAyarlarDto
        {
            MaxTaksit = max,
            TaksitOranlari = oranlar,
            Global = global,
            Kullanicilar = kullanicilar,
            Cariler = cariler,
        };
    }

    /// <summary>
    /// The general scope always uses an empty scope value, so there is a single G row. Taksitler
    /// are deduplicated and sorted before storing: [3, 1, 3] becomes "1,3", and an empty list
    /// stores an empty string.
    /// </summary>
    public async Task UpsertKomisyonDahilAsync(KomisyonDahilUpsertDto dto, int? kullaniciId, CancellationToken ct = default)
    {
        var tip = (dto.ScopeTip ?? "").Trim().ToUpperInvariant();
        if (tip is not ("G" or "K" or "C"))
            throw new ArgumentException("ScopeTip G (genel), K (kullanıcı) ya da C (cari) olmalı.");
        var deger = tip == "G" ? "" : (dto.ScopeDeger ?? "").Trim();
        if (tip != "G" && deger.Length == 0)
            throw new ArgumentException("ScopeDeger zorunlu.");
        if (dto.Taksitler.Any(t => t is < 1 or > 12))
            throw new ArgumentException("Taksitler 1 ile 12 arasında olmalı.");

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            MERGE dbo.APP_POS_KOMISYON_DAHIL AS t
            USING (SELECT @tip AS scope_tip, @deger AS scope_deger) AS s
               ON t.scope_tip = s.scope_tip AND t.scope_deger = s.scope_deger
            WHEN MATCHED THEN
                UPDATE SET taksitler = @taksitler, configured = @configured,
                           guncelleyen_id = @kul, guncelleme_t = SYSUTCDATETIME()
            WHEN NOT MATCHED THEN
                INSERT (scope_tip, scope_deger, taksitler, configured, guncelleyen_id, guncelleme_t)
                VALUES (@tip, @deger, @taksitler, @configured, @kul, SYSUTCDATETIME());
            """, conn) { CommandTimeout = Zaman };
        cmd.Parameters.AddWithValue("@tip", tip);
        cmd.Parameters.AddWithValue("@deger", deger);
        cmd.Parameters.AddWithValue("@taksitler",
            string.Join(",", dto.Taksitler.Distinct().Order().Select(t => t.ToString(CultureInfo.InvariantCulture))));
        cmd.Parameters.AddWithValue("@configured", dto.Configured);
        cmd.Parameters.AddWithValue("@kul", (object?)kullaniciId ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>POS ekranında seçilebilecek aktif personel (portal müşterileri hariç).</summary>
    public async Task<IReadOnlyList<PosKullaniciDto>> ListKullanicilarAsync(CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            SELECT id, ISNULL(NULLIF(ad_soyad, N''), kullanici_adi), rol, NULLIF(temsilci_kodu, N'')
            FROM dbo.APP_KULLANICILAR
            WHERE aktif = 1 AND rol <> N'musteri'
            ORDER BY 2;
            """, conn) { CommandTimeout = Zaman };
        var liste = new List<PosKullaniciDto>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            liste.Add(new PosKullaniciDto { Id = r.GetInt32(0), Ad = Str(r, 1) ?? "", Rol = Str(r, 2) ?? "", TemsilciKodu = Str(r, 3) });
        return liste;
    }

    // ---------------------------------------------------------------- yardımcılar

    private static HashSet<int> TaksitListesi(string? csv)
        => (csv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => int.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0)
            .Where(n => n > 0)
            .ToHashSet();

    /// <summary>
    /// Any non-NULL value is returned as text in invariant format, so numeric columns read through
    /// this come back as strings.
    /// </summary>
    private static string? Str(SqlDataReader r, int i) => r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture);

    private static string? Bos(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// nvarchar(max) with null mapped to DBNull keeps the parameter type the same whether the value
    /// is present or not.
    /// </summary>
    private static void Metin(SqlCommand cmd, string ad, string? deger)
        => cmd.Parameters.Add(ad, SqlDbType.NVarChar, -1).Value = (object?)deger ?? DBNull.Value;

    /// <summary>
    /// A fixed decimal(18,4), rather than a type inferred from each value, keeps inserts and the
    /// amount equality check on the same type.
    /// </summary>
    private static void Tutar(SqlCommand cmd, string ad, decimal? deger)
    {
        var p = cmd.Parameters.Add(ad, SqlDbType.Decimal);
        p.Precision = 18;
        p.Scale = 4;
        p.Value = (object?)deger ?? DBNull.Value;
    }
}
