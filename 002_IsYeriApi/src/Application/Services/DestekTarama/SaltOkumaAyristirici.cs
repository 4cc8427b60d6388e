/*
 * Checks whether a T-SQL script is read-only by parsing it with the TSql160 parser and applying
 * two gates in order. First, parse errors and multiple batches are rejected. Then each top-level
 * statement is matched against a short allow-list, recursing into IF and BEGIN…END bodies. Finally
 * a visitor walks the whole tree for forbidden nodes, even inside allowed statements. The result
 * is the first violation label, or null when the script passes.
 */
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace IsYeriApi.Application.Services.DestekTarama;

/// <summary>T-SQL ayrıştırıcısıyla (TSql160) salt-okuma denetimi.
///
/// İki kapı birlikte: (1) üst düzey ifadeler — SELECT/DECLARE/SET + control-flow (IF/BEGIN/PRINT) serbest,
/// SELECT…INTO, EXEC ve diğer tüm ifadeler → ret; (2) ağaç ziyaretçisi — EXEC/OPENROWSET/OPENQUERY/
/// OPENDATASOURCE/OPENXML/NEXT VALUE FOR, kilit ipuçları, dört parçalı ad, UNC metin sabiti ve
/// dosya/ağ fonksiyonları (fn_trace_/fn_xe_/fn_dblog/xp_ …).</summary>
public static partial class SaltOkumaAyristirici
{
    /// <summary>"UNC yolu (ağ paylaşımı)" denetimi — \\sunucu\ ya da //sunucu/ ile başlayan metin sabiti.</summary>
    [GeneratedRegex(@"^\s*(\\\\|//)[^\\/%_*?\s\[\]]+[\\/]")]
    private static partial Regex UncDeseni();

    /// <summary>
    /// SaltOkumaIhlaliException recognises syntax errors by this same literal text and strips it
    /// from the message, so the two must stay identical or parse failures will be reported as
    /// non-read-only statements.
    /// </summary>
    public const string SozdizimiOneki = "sözdizimi: ";

    public static string Ihlal(string metin)
    {
        TSqlFragment fragman;
        IList<ParseError> hatalar;
        using (var okuyucu = new StringReader(metin))
        {
            // With initialQuotedIdentifiers true, double-quoted text parses as an identifier, so
            // only single-quoted text becomes a StringLiteral for the UNC check.
            fragman = new TSql160Parser(initialQuotedIdentifiers: true).Parse(okuyucu, out hatalar);
        }
        // Only the first parse error is reported, with its line number.
        if (hatalar.Count > 0) return $"{SozdizimiOneki}satır {hatalar[0].Line}: {hatalar[0].Message}";
        if (fragman is not TSqlScript script) return "sözdizimi: betik okunamadı";
        // Even one GO separator yields two batches and is rejected before any statement is
        // inspected.
        if (script.Batches.Count > 1) return "GO (birden çok parti)";   // GO ile ayrılmış partiler reddedilir
        // Stops at the first offending statement, e.g. "SELECT 1; UPDATE t SET a=1" gives null for
        // the SELECT, then "UPDATE" from Etiket.
        foreach (var ifade in script.Batches.SelectMany(b => b.Statements))
        {
            var ihlal = IfadeIhlali(ifade);
            if (ihlal != null) return ihlal;
        }
        // Runs only after every top-level statement passed; it catches things hidden inside
        // allowed statements, such as OPENROWSET in a SELECT's FROM clause.
        var z = new Ziyaretci();
        fragman.Accept(z);                                 // EXEC/OPENROWSET/fn_trace/… — ağaç düğümleri
        return z.Ihlal;
    }

    /// <summary>Üst düzey ifadede özyineleme: control-flow (IF/BEGIN/ELSE) gövdesi de denetimden geçer.</summary>
    private static string IfadeIhlali(TSqlStatement ifade) => ifade switch
    {
        SelectStatement s => s.Into != null ? "INTO" : null,      // SELECT…INTO tablo oluşturur
        DeclareVariableStatement or SetVariableStatement => null, // değişken bildirimi/ataması
        PredicateSetStatement p => p.Options == SetOptions.NoCount ? null : "SET",   // yalnız SET NOCOUNT serbest
        PrintStatement => null,
        IfStatement iff => IfadeIhlali(iff.ThenStatement) ?? (iff.ElseStatement == null ? null : IfadeIhlali(iff.ElseStatement)),
        BeginEndBlockStatement blok => blok.StatementList.Statements.Select(IfadeIhlali).FirstOrDefault(x => x != null),
        ExecuteStatement => "EXEC",
        _ => Etiket(ifade),
    };

    /// <summary>
    /// Fallback label for any statement not on the allow-list, taken from the parser's class name.
    /// </summary>
    private static string Etiket(TSqlStatement ifade)
    {
        var tip = ifade.GetType().Name;
        // E.g. UpdateStatement becomes "UPDATE" and CreateTableStatement becomes "CREATETABLE";
        // names without the suffix are only upper-cased.
        if (tip.EndsWith("Statement", StringComparison.Ordinal)) tip = tip[..^"Statement".Length];
        return tip.ToUpperInvariant();
    }

    // Kilit alan ya da yükselten tablo ipuçları (WITH(…)) — salt okuma sorgusunda reddedilir.
    private static readonly HashSet<TableHintKind> KilitIpuclari = new()
    {
        TableHintKind.HoldLock, TableHintKind.UpdLock, TableHintKind.XLock,
        TableHintKind.TabLock, TableHintKind.TabLockX, TableHintKind.PagLock,
        TableHintKind.Serializable, TableHintKind.RepeatableRead, TableHintKind.ReadCommittedLock,
    };

    /// <summary>
    /// Lower-case prefixes matched against the function's base name only, so the schema part is
    /// ignored and "xp_" covers every name starting with it.
    /// </summary>
    private static readonly string[] DosyaAgFonksiyonOnekleri =
        { "fn_trace_", "fn_xe_", "fn_get_audit_file", "fn_dump_dblog", "fn_dblog", "fn_full_dblog", "dm_os_file_exists",
          "dm_os_enumerate_filesystem", "fn_filelog", "fn_read_errorlog", "xp_" };

    private sealed class Ziyaretci : TSqlFragmentVisitor
    {
        public string Ihlal { get; private set; }
        /// <summary>
        /// The visitor keeps walking the whole tree, but only the first label found is kept.
        /// </summary>
        private void Isaretle(string etiket) { Ihlal ??= etiket; }   // ilk ihlal yeterli

        public override void Visit(ExecuteSpecification node) => Isaretle("EXEC");
        public override void Visit(ExecutableProcedureReference node) => Isaretle("EXEC");
        public override void Visit(OpenRowsetTableReference node) => Isaretle("OPENROWSET");
        public override void Visit(BulkOpenRowset node) => Isaretle("OPENROWSET");
        public override void Visit(OpenQueryTableReference node) => Isaretle("OPENQUERY");
        public override void Visit(AdHocTableReference node) => Isaretle("OPENDATASOURCE");
        public override void Visit(OpenXmlTableReference node) => Isaretle("OPENXML");
        public override void Visit(NextValueForExpression node) => Isaretle("NEXT VALUE FOR");
        public override void Visit(SelectStatement node) { if (node.Into != null) Isaretle("INTO"); }   // iç içe SELECT…INTO dahil
        public override void Visit(TableHint node) { if (KilitIpuclari.Contains(node.HintKind)) Isaretle("kilit ipucu " + node.HintKind.ToString().ToUpperInvariant()); }
        /// <summary>
        /// ServerIdentifier is set only for four-part names such as srv.db.dbo.t.
        /// </summary>
        public override void Visit(SchemaObjectName node) { if (node.ServerIdentifier != null) Isaretle("dört parçalı ad (bağlı sunucu)"); }
        public override void Visit(SchemaObjectFunctionTableReference node) => FonksiyonDenetle(node.SchemaObject?.BaseIdentifier?.Value);
        public override void Visit(GlobalFunctionTableReference node) => FonksiyonDenetle(node.Name?.Value);
        public override void Visit(BuiltInFunctionTableReference node) => FonksiyonDenetle(node.Name?.Value);
        public override void Visit(FunctionCall node) => FonksiyonDenetle(node.FunctionName?.Value);   // skaler çağrı
        /// <summary>
        /// Matches a value beginning with two backslashes or two slashes, a host part without
        /// separators, wildcards, spaces or brackets, then a separator; e.g. '\\host\share'
        /// matches, but a bare '\\' does not.
        /// </summary>
        public override void Visit(StringLiteral node) { if (UncDeseni().IsMatch(node.Value ?? "")) Isaretle("UNC yolu (ağ paylaşımı)"); }

        private void FonksiyonDenetle(string ad)
        {
            if (string.IsNullOrEmpty(ad)) return;
            // Lower-cased so the prefix match ignores case, e.g. "FN_DBLOG" is caught as well as
            // "fn_dblog".
            var kucuk = ad.ToLowerInvariant();
            foreach (var o in DosyaAgFonksiyonOnekleri)
                if (kucuk.StartsWith(o, StringComparison.Ordinal)) { Isaretle("dosya/ağ fonksiyonu " + ad); return; }
        }
    }
}
