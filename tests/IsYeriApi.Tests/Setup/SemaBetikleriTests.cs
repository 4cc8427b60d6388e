using IsYeriApi.Common;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

namespace IsYeriApi.Tests.Setup;

public class SemaBetikleriTests
{
    [Fact]
    public void Her_betik_ayristirilir_ve_her_katalog_tablosunun_betigi_var()
    {
        var betikler = SemaBetikleri.Yukle(typeof(Program).Assembly);
        foreach (var betik in betikler)
        {
            new TSql160Parser(initialQuotedIdentifiers: true).Parse(new StringReader(betik.Icerik), out var hatalar);
            Assert.True(hatalar.Count == 0, betik.Anahtar + ": " + string.Join("; ", hatalar.Select(h => h.Line + ": " + h.Message)));
        }

        // Every catalog table, plus the version table, must have exactly one script holding its
        // CREATE TABLE.
        foreach (var tablo in SemaKatalogu.Tablolar.Select(t => t.Tablo).Append(SemaKatalogu.SurumTablosu))
        {
            var betik = Assert.Single(betikler, b => b.Anahtar == "Tablolar/" + tablo + ".sql");
            Assert.Contains("CREATE TABLE dbo." + tablo + " (", betik.Icerik);
        }
    }

    [Fact]
    public void Go_yalniz_kendi_satirindayken_boler()
    {
        // GO splits only on a line of its own, in any case, with an optional count and a trailing
        // comment. "go" inside a comment or a string does not split. Empty batches are dropped.
        var parcalar = SemaBetikleri.GoAyir("SELECT 1 -- go\r\nGO\n\nGO 5 -- iki kez\nSELECT 'go'\n  go  \n");
        Assert.Equal(["SELECT 1 -- go", "SELECT 'go'"], parcalar);
    }

    [Fact]
    public void Kapsam_betigin_klasorune_ve_dokundugu_tablolara_gore()
    {
        SemaBetigi B(string klasor, string dosya, string icerik = "") => new(klasor, dosya, icerik);

        // Tablolar scripts for catalog tables run only in their table's scope, and unknown tables
        // default to Firma. Iliskiler scripts run in both scopes.
        Assert.True(SemaKapsami.Kosar(B("Tablolar", "APP_TOKENS.sql"), TabloKapsami.Ortak));
        Assert.False(SemaKapsami.Kosar(B("Tablolar", "APP_TOKENS.sql"), TabloKapsami.Firma));
        Assert.True(SemaKapsami.Kosar(B("Tablolar", "KATALOGDA_YOK.sql"), TabloKapsami.Firma));
        Assert.True(SemaKapsami.Kosar(B("Iliskiler", "x.sql"), TabloKapsami.Ortak) && SemaKapsami.Kosar(B("Iliskiler", "x.sql"), TabloKapsami.Firma));
        // A seed is Ortak only when every table it touches is common. Any firm table, or no table
        // at all, makes it Firma.
        Assert.Equal(TabloKapsami.Ortak, SemaKapsami.TohumKapsami("INSERT INTO dbo.APP_SISTEM_ASKI (id) VALUES (1); UPDATE dbo.[APP_LISANS] SET id = 1"));
        Assert.Equal(TabloKapsami.Firma, SemaKapsami.TohumKapsami("INSERT INTO dbo.APP_SISTEM_ASKI (id) SELECT id FROM dbo.APP_IRSALIYE"));
        Assert.Equal(TabloKapsami.Firma, SemaKapsami.TohumKapsami("SELECT 1"));
    }
}
