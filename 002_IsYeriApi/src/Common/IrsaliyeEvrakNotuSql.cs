/*
 * Builds SQL text that attaches a document note to stock movement rows aliased by sth. Apply
 * yields an OUTER APPLY that picks the most recently updated non-cancelled note row for file
 * number 16 whose movement type, document type, series and sequence match the row. It joins that
 * note's ten trimmed, non-empty text parts with spaces. Aciklama then reads that note through the
 * same alias, falling back to the row's own description, inside aggregated queries.
 */
namespace IsYeriApi.Common;

public static class IrsaliyeEvrakNotuSql
{
    public const int StokDosyaNo = 16;

    /// <summary>
    /// sth and ad are spliced into the SQL as raw identifiers. The same ad must be passed to
    /// Aciklama so the column reference matches.
    /// </summary>
    public static string Apply(string sth = "sth", string ad = "evraknot")
        => $"""

                OUTER APPLY (
                    SELECT TOP 1 NULLIF(CONCAT_WS(N' ',
                                     NULLIF(LTRIM(RTRIM(egk.egk_evracik1)),  N''),
                                     NULLIF(LTRIM(RTRIM(egk.egk_evracik2)),  N''),
                                     NULLIF(LTRIM(RTRIM(egk.egk_evracik3)),  N''),
                                     NULLIF(LTRIM(RTRIM(egk.egk_evracik4)),  N''),
                                     NULLIF(LTRIM(RTRIM(egk.egk_evracik5)),  N''),
                                     NULLIF(LTRIM(RTRIM(egk.egk_evracik6)),  N''),
                                     NULLIF(LTRIM(RTRIM(egk.egk_evracik7)),  N''),
                                     NULLIF(LTRIM(RTRIM(egk.egk_evracik8)),  N''),
                                     NULLIF(LTRIM(RTRIM(egk.egk_evracik9)),  N''),
                                     NULLIF(LTRIM(RTRIM(egk.egk_evracik10)), N'')), N'') AS notu
                    FROM dbo.EVRAK_ACIKLAMALARI egk
                    WHERE egk.egk_iptal       = 0
                      AND egk.egk_dosyano     = {StokDosyaNo}
                      AND egk.egk_hareket_tip = {sth}.sth_tip
                      AND egk.egk_evr_tip     = {sth}.sth_evraktip
                      AND egk.egk_evr_seri    = {sth}.sth_evrakno_seri
                      AND egk.egk_evr_sira    = {sth}.sth_evrakno_sira
                    ORDER BY egk.egk_lastup_date DESC
                ) {ad}
""";

    /// <summary>
    /// When every note part is blank, NULLIF has made notu NULL, so COALESCE falls back to
    /// sth_aciklama. MIN lets the expression sit in a GROUP BY query.
    /// </summary>
    public static string Aciklama(string sth = "sth", string ad = "evraknot")
        => $"COALESCE(MIN({ad}.notu), MIN({sth}.sth_aciklama))";
}
