/*
 * Reads an order's header and lines, saves or deletes an order through an external service
 * session, and reports open quantities and stock movements per order line. KalemleriGetirAsync
 * first runs a filter script for the order and uses its text to shape both the WHERE condition and
 * the column list. It then maps each row through the alias service and Prefer, so either of two
 * column naming schemes can feed the same DTO fields. Save and delete both open the service
 * session before any write and close it in a finally block. SiparisDurumlariAsync resolves the
 * order number from the input text, then groups movement totals per open line.
 */
using Microsoft.Data.SqlClient;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Teklif;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class TeklifRepository : ITeklifRepository
{
    public async Task<TeklifKalemlerResponseDto> KalemleriGetirAsync(string seri, int sira)
    {
        await using var conn = await DbConnectionFactory.CreateConnectionAsync();

        // The filter script returns one text value for this order; Parse turns it into the filter
        // that drives both the extra SQL condition and the selected columns, so the two stay
        // consistent.
        await using var filterCmd = new SqlCommand(SqlColumnCompatibility.BuildOrderLineFilterScript(), conn);
        filterCmd.Parameters.AddWithValue("@seri", seri);
        filterCmd.Parameters.AddWithValue("@sira", sira);
        var filterText = await filterCmd.ExecuteScalarAsync() as string;
        var filter = OrderLineScopeFilterService.Parse(filterText);

        // The "s" alias must match the alias of SP_SIPARISLER in the query below, because the
        // returned condition text is appended directly after the Seri/Sira predicate.
        var (kosulSql, parametreler) = OrderLineScopeFilterService.BuildSqlCondition("s", filter);
        var kullanilacakAlanlar = SqlColumnCompatibility.OrderLineSelectColumns(filter);
        await using var cmd = new SqlCommand(
            "SELECT " + kullanilacakAlanlar + " " +
            "FROM SP_SIPARISLER() s " +
            "LEFT JOIN [STOKLAR] st ON s.Stok = st.Stok " +
            "WHERE s.Seri = @seri AND s.Sira = @sira" + kosulSql + " " +
            "ORDER BY s.Index", conn);
        cmd.Parameters.AddWithValue("@seri", seri);
        cmd.Parameters.AddWithValue("@sira", sira);
        OrderLineScopeFilterService.AddParameters(cmd, parametreler);

        // Header query reads only the first row of the same source, with no line filter applied.
        await using var basCmd = new SqlCommand("SELECT TOP 1 * FROM [SP_SIPARISLER]() WHERE Seri = @seri AND Sira = @sira", conn);
        basCmd.Parameters.AddWithValue("@seri", seri);
        basCmd.Parameters.AddWithValue("@sira", sira);

        var result = new TeklifKalemlerResponseDto();
        var itemDefinition = new
        {
            HasItem = false
        };

        // The header reader is disposed before the line reader opens, since one SqlConnection
        // allows only one open reader unless multiple active result sets are enabled.
        await using (var reader = await basCmd.ExecuteReaderAsync())
        {
            if (await reader.ReadAsync())
            {
                var raw = SqlRowMapper.ToDictionary(reader);
                var mapped = SqlAliasCompatibilityService.MapFields("orders", "items", raw.Keys);
                result.Avans = ReaderHelpers.AsDecimal(Prefer(raw, mapped, "SIPARIS_AVANS", "Avans"));
                result.Kalem = new TeklifDto
                {
                    Seri = ReaderHelpers.AsString(Prefer(raw, mapped, "Seri", "SIPARIS_SERI")),
                    Sira = ReaderHelpers.AsInt(Prefer(raw, mapped, "Sira", "SIPARIS_SIRA")),
                    Satici = ReaderHelpers.AsString(Prefer(raw, mapped, "SIPARIS_SATICI", "Satici")),
                    Modul = "2: Sipariş",
                    FisTarihi = ReaderHelpers.AsDateTime(Prefer(raw, mapped, "SIPARIS_TARIH", "FisTarihi")),
                    EkAlan2 = ReaderHelpers.AsDecimal(Prefer(raw, mapped, "SIPARIS_AVANS", "Avans")),
                    FiyatListeNo = ReaderHelpers.AsInt(Prefer(raw, mapped, "SIPARIS_FIYAT_LISTESI_NO", "FiyatListeNo")),
                    OdemePlanNo = ReaderHelpers.AsInt(Prefer(raw, mapped, "SIPARIS_ODEME_PLAN_NO", "OdemePlanNo"))
                };
                itemDefinition = new { HasItem = true };
            }
        }

        // When no header row exists, the result still carries a header built from the input seri
        // and sira with zero advance, so callers always receive a non-null Kalem.
        if (!itemDefinition.HasItem)
        {
            result.Kalem = new TeklifDto { Seri = seri, Sira = sira, Modul = "2: Sipariş" };
            result.Avans = 0;
        }

        var list = new List<TeklifSatirDto>();
        // Each row becomes a TeklifSatirDto whose ExtraFields hold all projected columns in
        // canonical order; which branch below fills the typed fields depends on the LineType
        // value.
        await using (var reader = await cmd.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                var raw = SqlRowMapper.ToDictionary(reader);
                var mapped = SqlAliasCompatibilityService.MapFields("orders", "items", raw.Keys);
                var dto = new TeklifSatirDto
                {
                    ExtraFields = SqlRowMapper.BuildExtraFields(raw, mapped, SqlColumnCompatibility.CanonicalOrderLineProjection, SqlColumnCompatibility.OrderLineColumnOrder),
                    ExportValues = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
                };

                dto.ExtraFields.TryGetValue("LineType", out var lineTypeObj);
                var lineType = ReaderHelpers.AsString(lineTypeObj);

                // Stock lines with a blank stock code are dropped.
                if (string.Equals(lineType ?? string.Empty, "Stok", StringComparison.OrdinalIgnoreCase))
                {
                    var stok = ReaderHelpers.AsNullableString(Prefer(raw, mapped, "SIPARIS_STOK", "Stok"));
                    if (string.IsNullOrWhiteSpace(stok))
                    {
                        continue;
                    }

                    var foyNo = ReaderHelpers.AsInt(Prefer(raw, mapped, "SIPARIS_FOYNO", "FoyNo"));
                    var siraNo = ReaderHelpers.AsInt(Prefer(raw, mapped, "SIPARIS_SIRANO", "SiraNo"));

                    dto.FoyNo = foyNo;
                    dto.SiraNo = siraNo;
                    dto.Stok = stok;
                    dto.Miktar = ReaderHelpers.AsDecimal(Prefer(raw, mapped, "SIPARIS_MIKTAR", "Miktar", "Onayli2"));
                    dto.Birim = ReaderHelpers.AsString(Prefer(raw, mapped, "Birim", "SIPARIS_BIRIM", "Brm1"));
                    // Unit price is the first available net or gross price plus tax. For example,
                    // 10 plus 1.8 gives 11.8. Only when that sum is exactly 0 does the second
                    // price column replace it.
                    dto.BirimFiyat = ReaderHelpers.AsDecimal(Prefer(raw, mapped, "SIPARIS_NBFIYAT", "SIPARIS_BFIYAT", "BFiyat")) + ReaderHelpers.AsDecimal(Prefer(raw, mapped, "SIPARIS_VERGI", "Vergi"));
                    if (dto.BirimFiyat == 0)
                    {
                        dto.BirimFiyat = ReaderHelpers.AsDecimal(Prefer(raw, mapped, "SIPARIS_BFIYAT2", "BFiyat2"));
                    }

                    dto.IskontoYuzde1 = ReaderHelpers.AsDecimal(Prefer(raw, mapped, "SIPARIS_ISK1", "Isk1"));
                    dto.IskTutar = ReaderHelpers.AsDecimal(Prefer(raw, mapped, "SIPARIS_ISKTUT", "IskTutar", "Isk"));
                    // Tutar is always 0 for stock lines here; no line total is computed in this
                    // method.
                    dto.Tutar = 0;
                    dto.TeslimMiktar = ReaderHelpers.AsDecimal(Prefer(raw, mapped, "SIPARIS_TESLIMMIKTAR", "TeslimMiktar", "Kapama"));
                    dto.SipDurum = ReaderHelpers.AsString(Prefer(raw, mapped, "SIPARIS_SIPDURUM", "SipDurum"));
                    dto.Stkod2 = ReaderHelpers.AsNullableString(Prefer(raw, mapped, "SIPARIS_STOK", "Stok"));
                    dto.AlpakaCarpan = ReaderHelpers.AsDecimal(Prefer(raw, mapped, "SIPARIS_CARPAN", "Carpan", "VSTOK"));
                    dto.AlpakaBolen = ReaderHelpers.AsDecimal(Prefer(raw, mapped, "SIPARIS_BOLEN", "Bolen", "VDOVIZ", "Vkur"));
                    dto.AlpakaBilgi = ReaderHelpers.AsString(Prefer(raw, mapped, "SIPARIS_OZELKODU", "OzelKodu", "LN"));
                    dto.Aciklama = ReaderHelpers.AsString(Prefer(raw, mapped, "SIPARIS_ACIK", "Acik"));

                    var avai = ReaderHelpers.AsDecimal(Prefer(raw, mapped, "SIPARIS_AVAI", "Avai", "VISTOK"));
                    // These writes overwrite any same-named columns already copied into
                    // ExtraFields, so the export reflects the typed values and their 0 defaults
                    // rather than the raw columns.
                    dto.ExtraFields["Miktar"] = dto.Miktar ?? 0;
                    dto.ExtraFields["AlpakaCarpan"] = dto.AlpakaCarpan ?? 0;
                    dto.ExtraFields["AlpakaBolen"] = dto.AlpakaBolen ?? 0;
                    dto.ExtraFields["Avai"] = avai;
                    dto.ExtraFields["AlpakaBilgi"] = dto.AlpakaBilgi;
                    dto.ExtraFields["Teslim"] = dto.TeslimMiktar ?? 0;
                    dto.ExtraFields["BFiyat"] = dto.BirimFiyat ?? 0;
                    dto.ExtraFields["BFiyat2"] = ReaderHelpers.AsDecimal(Prefer(raw, mapped, "SIPARIS_BFIYAT2", "BFiyat2"));
                    dto.ExtraFields["Vergi"] = ReaderHelpers.AsDecimal(Prefer(raw, mapped, "SIPARIS_VERGI3", "SIPARIS_VERGI", "Vergi"));
                    dto.ExtraFields["AVerOran"] = ReaderHelpers.AsDecimal(Prefer(raw, mapped, "SIPARIS_AVEROR", "AVerOran"));
                    dto.ExtraFields["BVerOran"] = ReaderHelpers.AsDecimal(Prefer(raw, mapped, "SIPARIS_BVEROR", "BVerOran"));
                    dto.ExtraFields["OzelKodu"] = ReaderHelpers.AsString(Prefer(raw, mapped, "SIPARIS_OZELKODU", "OzelKodu"));
                    dto.ExtraFields["Modul"] = "2: Sipariş";
                    // ExportValues is built only after every ExtraFields entry is set; moving this
                    // line earlier would leave the overrides above out of the export.
                    dto.ExportValues = SqlRowMapper.NormalizeExportValues(dto.ExtraFields);
                    list.Add(dto);
                    continue;
                }

                // Rows with a non-stock, non-empty line type keep description, sequence and
                // quantity. Rows with an empty line type are never added to the list.
                if (!string.IsNullOrWhiteSpace(lineType))
                {
                    dto.Aciklama = ReaderHelpers.AsString(Prefer(raw, mapped, "SIPARIS_ACIK", "Acik"));
                    dto.SiraNo = ReaderHelpers.AsInt(Prefer(raw, mapped, "SIPARIS_SIRANO", "SiraNo"));
                    dto.Miktar = ReaderHelpers.AsDecimal(Prefer(raw, mapped, "SIPARIS_MIKTAR", "Miktar", "Onayli2"));

                    var altSeri = ReaderHelpers.AsString(Prefer(raw, mapped, "SIPARIS_ALTSERI", "AltSeri"));
                    var altSira = ReaderHelpers.AsInt(Prefer(raw, mapped, "SIPARIS_ALTSIRA", "AltSira"));
                    // Child rows are loaded only when ShouldFetchLineChildren accepts the line
                    // type and the sub-series and sub-number. FillLineChildrenAsync fills the same
                    // dto using the shared connection.
                    if (ShouldFetchLineChildren(lineType, altSeri, altSira))
                    {
                        await FillLineChildrenAsync(conn, seri, sira, dto, lineType, altSeri, altSira);
                    }

                    dto.ExtraFields["AltSeri"] = altSeri;
                    dto.ExtraFields["AltSira"] = altSira;
                    dto.ExtraFields["Miktar"] = dto.Miktar ?? 0;
                    dto.ExtraFields["BFiyat"] = dto.BirimFiyat ?? 0;
                    dto.ExtraFields["Teslim"] = dto.TeslimMiktar ?? 0;
                    dto.ExtraFields["Modul"] = "2: Sipariş";
                    dto.ExportValues = SqlRowMapper.NormalizeExportValues(dto.ExtraFields);
                    list.Add(dto);
                }
            }
        }

        result.Kalemler = list;
        return result;
    }

    /// <summary>
    /// Picks a save strategy, resolves price list and payment plan defaults, and runs the strategy
    /// inside an external service session.
    /// </summary>
    public async Task SiparisKaydetAsync(SiparisSaveRequestDto request)
    {
        // Only the three listed version strings pass through, compared case-sensitively here; any
        // other value, including null, falls back to "v2-tx".
        var saveVersion = request.SaveVersion == "v1-guarded" || request.SaveVersion == "v2-tx" || request.SaveVersion == "v2-sp-experimental"
            ? request.SaveVersion
            : "v2-tx";
        var preloadedExistingHeader = request.ExistingHeader;
        var preloadedExistingLines = request.ExistingLines;
        var preloadedExistingProjection = preloadedExistingLines?.Projection;

        await using var conn = await DbConnectionFactory.CreateConnectionAsync();

        // The filter script runs only when any preloaded header, lines or projection is missing,
        // and its result is discarded.
        if (preloadedExistingHeader is null ||
            preloadedExistingLines is null ||
            preloadedExistingProjection is null)
        {
            await using var filterCmd = new SqlCommand(SqlColumnCompatibility.BuildOrderLineFilterScript(), conn);
            filterCmd.Parameters.AddWithValue("@seri", request.Seri);
            filterCmd.Parameters.AddWithValue("@sira", request.Sira);
            _ = await filterCmd.ExecuteScalarAsync() as string;
        }

        var definition = await GetOrderLineDefinitionAsync(conn);

        var existingVariables = await GetSiparisVariablesAsync(conn);
        // A value supplied in the request wins; otherwise the stored order variable is used. For
        // example, a null FiyatListeNo takes OrderPriceList.
        var fiyatListeNo = request.FiyatListeNo ?? ReaderHelpers.AsInt(existingVariables["OrderPriceList"]);
        var odemePlanNo = request.OdemePlanNo ?? ReaderHelpers.AsInt(existingVariables["OrderPaymentPlan"]);

        // If the session cannot be opened, the method throws before any save path runs, so nothing
        // is written.
        if (!await LogoServiceCaller.IlkLogoBaglanAsync(conn))
        {
            throw new InvalidOperationException("Logo servisine bağlanılamadı. Kaydet işlemi iptal edildi.");
        }

        try
        {
            if (string.Equals(saveVersion, "v1-guarded", StringComparison.OrdinalIgnoreCase))
            {
                await ExecuteGuardedSaveAsync(conn, request, fiyatListeNo, odemePlanNo, definition, preloadedExistingHeader, preloadedExistingLines);
            }
            else if (string.Equals(saveVersion, "v2-sp-experimental", StringComparison.OrdinalIgnoreCase))
            {
                // This path receives only the connection and request, not the resolved price list,
                // payment plan or definition.
                await ExecuteSpExperimentalSaveAsync(conn, request);
            }
            else
            {
                await ExecuteTransactionalSaveAsync(
                    conn,
                    request,
                    fiyatListeNo,
                    odemePlanNo,
                    definition,
                    preloadedExistingHeader,
                    preloadedExistingLines);
            }
        }
        finally
        {
            // Runs whether the chosen save succeeds or throws, so the session is always closed
            // once it has been opened.
            await LogoServiceCaller.CikYapVeKapatAsync(conn);
        }
    }

    /// <summary>
    /// Builds a delete plan first, then runs every planned statement in one transaction inside an
    /// external service session.
    /// </summary>
    public async Task SiparisSilAsync(SiparisIdentityDto identity)
    {
        var saveVersion = "v1-experimental";
        // The definition is requested with a null connection, before this method opens its own.
        var definition = await GetOrderLineDefinitionAsync(null);

        await using var conn = await DbConnectionFactory.CreateConnectionAsync();
        // The plan is built on the connection before the session opens. A failure here throws
        // before connecting, so the finally block never runs.
        var operations = await BuildDeletePlanAsync(conn, identity, saveVersion, definition);

        if (!await LogoServiceCaller.IlkLogoBaglanAsync(conn))
        {
            throw new InvalidOperationException("Logo servisine bağlanılamadı. Sil işlemi iptal edildi.");
        }

        try
        {
            // All operations share this transaction; if any statement throws, CommitAsync is
            // skipped and disposing the uncommitted SqlTransaction rolls it back.
            await using var tx = (SqlTransaction)await conn.BeginTransactionAsync();

            foreach (var op in operations)
            {
                await using var cmd = new SqlCommand(op.Sql, conn, tx);
                foreach (var p in op.Parametreler)
                {
                    // A null parameter value is replaced with DBNull.Value because AddWithValue
                    // with a plain null would not send the parameter to SQL Server.
                    cmd.Parameters.AddWithValue(p.Ad, p.Deger ?? DBNull.Value);
                }

                await cmd.ExecuteNonQueryAsync();
            }

            // Committing inside the try block also disposes the transaction before the finally
            // block closes the session.
            await tx.CommitAsync();
        }
        finally
        {
            await LogoServiceCaller.CikYapVeKapatAsync(conn);
        }
    }

    /// <summary>
    /// Returns null for blank input or for an order that cannot be resolved. Otherwise it returns
    /// one entry per order line with a positive outstanding quantity, which may be an empty list.
    /// </summary>
    public async Task<List<SiparisDurumlariDto>?> SiparisDurumlariAsync(string seriSira)
    {
        seriSira = seriSira?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(seriSira))
        {
            return null;
        }

        string seri;
        int sira;
        // An all-digit input of at least 13 characters splits into a 3-character seri and a
        // numeric sira. For example, "0010000000123" gives seri "001" and sira 123. A remainder
        // that does not fit in an int fails TryParse and goes to the lookup branch.
        if (seriSira.Length >= 13 &&
            seriSira.All(char.IsDigit) &&
            int.TryParse(seriSira[..3].TrimEnd(), out _) &&
            int.TryParse(seriSira[3..], out sira))
        {
            seri = seriSira[..3];
        }
        else
        {
            seri = seriSira;
            await using var conn0 = await DbConnectionFactory.CreateConnectionAsync();
            // Any other input is treated as a display code and resolved by a scalar script; a
            // null, DBNull or non-integer result ends with null.
            await using var cmd0 = new SqlCommand(SqlColumnCompatibility.BuildResolveOrderByDisplayCodeScript(), conn0);
            cmd0.Parameters.AddWithValue("@display", seriSira);
            var v = await cmd0.ExecuteScalarAsync();
            if (v is null || v is DBNull || !int.TryParse(Convert.ToString(v), out sira))
            {
                return null;
            }
        }

        await using var conn = await DbConnectionFactory.CreateConnectionAsync();
        // The query keeps lines whose ordered amount exceeds the shipped amount and whose line
        // type is 0 or 1. It sums amounts per transaction code 8 and 3 separately and adds the
        // per-stock balance function.
        await using var cmd = new SqlCommand(
            """
            SELECT so.INDEX_NO, CONVERT(varchar(20), so.SUB_INDEX), CONVERT(varchar(20), so.INDEX_NO),
                   so.ORDEREDAMOUNT - so.SHIPPEDAMOUNT AS KAPANMAMIS,
                   SUM(ISNULL(CASE S.TRCODE WHEN 8 THEN S.AMOUNT ELSE 0 END, 0)) AS ALINAN,
                   SUM(ISNULL(CASE S.TRCODE WHEN 3 THEN S.AMOUNT ELSE 0 END, 0)) AS SATILAN,
                   DBO.SP_STOKBAKIYE_INLINE(SO.STOCKREF) AS BAKIYE
            FROM LG_XY_01_ORFLINE SO
            INNER JOIN ##SP_SIPARISLER S WITH (NOLOCK)
                 ON SO.STOCKREF = S.STOKREF
                AND S.TRCODE IN (1, 2, 3, 8, 6)
                AND ((S.DATE_ <= so.DUEDATE AND S.TRCODE < 3) OR (S.TRCODE >= 3))
            WHERE SO.ORFICHEREF = @ref
            AND (SO.ORDEREDAMOUNT - SO.SHIPPEDAMOUNT) > 0
            AND SO.LINETYPE IN (0, 1)
            GROUP BY so.INDEX_NO, SO.ORDEREDAMOUNT, SO.SHIPPEDAMOUNT, SO.ORDEREDAMOUNT - SO.SHIPPEDAMOUNT,
                     SO.STOCKREF, so.SUB_INDEX
            ORDER BY so.INDEX_NO
            """.Replace("[SO].", null).Replace("[SP_SIPARISLER]", null).Replace("XY", SqlColumnCompatibility.OrderFirmNr).Replace("...", SqlColumnCompatibility.OrderPeriodNr),
            conn);
        // Only sira is bound, as the order reference @ref.
        cmd.Parameters.AddWithValue("@ref", sira);

        await using var reader = await cmd.ExecuteReaderAsync();
        var list = new List<SiparisDurumlariDto>();
        while (await reader.ReadAsync())
        {
            // Column 0 is the numeric INDEX_NO, so its value is converted to text before use.
            var no = Convert.ToString(reader.GetValue(0))?.Trim() ?? string.Empty;
            // NULL totals or balance read as 0 so the arithmetic below never meets DBNull.
            var alinanlar = reader.IsDBNull(4) ? 0m : Convert.ToDecimal(reader.GetValue(4));
            var satilanlar = reader.IsDBNull(5) ? 0m : Convert.ToDecimal(reader.GetValue(5));
            var bakiye = reader.IsDBNull(6) ? 0m : Convert.ToDecimal(reader.GetValue(6));

            list.Add(new SiparisDurumlariDto
            {
                SiraNo = no,
                LogoNo = reader.GetString(2),
                Kapanmamis = reader.IsDBNull(3) ? 0m : Convert.ToDecimal(reader.GetValue(3)),
                Alinanlar = alinanlar,
                Satilanlar = satilanlar,
                Bakiye = bakiye,
                SonBakiye = bakiye + alinanlar - satilanlar
            });
        }

        return list;
    }

    private sealed partial record DuzenlemeIslemi;

    /// <summary>
    /// Positional record that compares by value across all eight members.
    /// </summary>
    private sealed record MevcutSatir(int SatirNo, string Stok, decimal BFiyat, decimal Miktar, decimal IskToplam, bool Onayli, bool Kapali, decimal Teslim);

    /// <summary>
    /// Record equality compares the Iskonto array by reference, so two instances with equal
    /// discount contents are equal only if they share the same array.
    /// </summary>
    private sealed record HesaplananSatir(int Index, string Stok, decimal BirimFiyat, decimal Miktar, decimal Tutar, decimal[] Iskonto, decimal Vergi, int VergiPntr, string Aciklama);

    /// <summary>
    /// Positional record grouping an order number, two DateTime values, a seller code, a price list
    /// number and a payment plan number.
    /// </summary>
    private sealed record SiparisBaslik(int Sira, DateTime Simdi, DateTime Gun, string Satici, int FiyatListeNo, int OdemePlanNo);
}
