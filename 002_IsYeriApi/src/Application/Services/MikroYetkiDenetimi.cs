using System.Text;
using IsYeriApi.Common;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using static IsYeriApi.Common.MikroYetkiYoklamasi;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Servisin açık Mikro modülleri için ihtiyaç duyduğu SQL izinlerini Mikro kataloğundan türetip
/// veritabanında yoklar. Eksik izni olan işlemler Mikro tarafında 229/230 koduyla reddedilir;
/// bu yüzden eksikler kurulum bakımında açıkça raporlanır.
///
/// • Uygulama kendi yetkisini artıramaz (GRANT): <see cref="GrantBetigi"/> ÇIKTI OLARAK üretilir,
///   uygulamanın SQL girişiyle otomatik koşulmaz.
/// </summary>
public static class MikroYetkiDenetimi
{
    /// <summary>
    /// Mikro kataloğundan açık modüllerin ihtiyaç duyduğu SORULARIN YİNELENMEYEN KÜMESİ.
    ///
    /// Yinelemeler tek soruda birleşir:
    /// (1) MikroYetkileri'nde iki modülün aynı izni ayrı satır olarak istemesi,
    /// (2) katalogda aynı (Tablo,Yetki,Kolon) üçlüsünün birden çok kez geçmesi.
    /// Birleşen sorunun <see cref="YetkiSorusu.Moduller"/> listesi onu isteyen tüm modülleri tutar.
    /// </summary>
    public static IReadOnlyList<YetkiSorusu> Sorular(
        IReadOnlySet<string> acikModuller, IEnumerable<MikroYetkisi>? katalog = null)
    {
        // Anahtar büyük harfe çevrilmiş (Tablo, Yetki, Kolon); değer soruyu ve onu isteyen modülleri tutar.
        var gruplar = new Dictionary<(string Tablo, string Yetki, string Kolon),
            (YetkiSorusu Soru, SortedSet<string> Moduller)>();

        // A null catalog falls back to SemaKatalogu.MikroYetkileri, so callers pass one only to
        // test a narrower set.
        foreach (var izin in katalog ?? SemaKatalogu.MikroYetkileri)
        {
            // Permissions of closed modules are never asked, so an empty open-module set yields no
            // questions.
            if (!SemaKatalogu.ModulAcikMi(izin.Modul, acikModuller)) continue;

            // A null or empty column list becomes a single null entry, so a table-level permission
            // still produces one question.
            var kolonlar = izin.Kolonlar is { Length: > 0 } ? izin.Kolonlar : [null];
            foreach (var kolon in kolonlar)
            {
                // Case-folded key: "Stoklar"/"STOKLAR" and "select"/"SELECT" merge into one
                // question; a null column maps to "", which no real column name can be.
                var anahtar = (izin.Tablo.ToUpperInvariant(), izin.Yetki.ToUpperInvariant(),
                               kolon?.ToUpperInvariant() ?? "");
                if (!gruplar.TryGetValue(anahtar, out var grup))
                {
                    // The first occurrence fixes the displayed spelling of table, permission and
                    // column; later duplicates only add their module.
                    gruplar[anahtar] = grup = (
                        new YetkiSorusu(izin.Tablo, izin.Yetki, kolon, []),
                        new SortedSet<string>(StringComparer.OrdinalIgnoreCase));
                }
                // SortedSet with ignore-case comparison drops a module requesting the same
                // permission twice and keeps the list ordered.
                grup.Moduller.Add(izin.Modul);
            }
        }

        // Sorting makes the order, and therefore each question's index in the query, stable across
        // runs for the same catalog and modules.
        return [.. gruplar.Values
            .Select(v => v.Soru with { Moduller = [.. v.Moduller] })
            .OrderBy(s => s.Tablo, StringComparer.OrdinalIgnoreCase)
            .ThenBy(s => s.Yetki, StringComparer.OrdinalIgnoreCase)
            .ThenBy(s => s.Kolon ?? "", StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Tüm soruları TEK bir UNION ALL sorgusunda yoklar. "i" satırın hangi soruya ait olduğunu,
    /// "izin" iznin olup olmadığını, "db" nesnenin bulunduğu veritabanını, "var" ise nesnenin
    /// (ve kolonun) gerçekten var olup olmadığını verir.
    /// </summary>
    public static string Sorgu(IReadOnlyList<YetkiSorusu> sorular)
    {
        // An empty list would produce an empty SQL string; callers must check the count first, as
        // DenetleAsync does.
        if (sorular.Count == 0)
            throw new ArgumentException("Yoklanacak izin yok", nameof(sorular));

        // The projected index i is how Rapor maps each returned row back to its question, so the
        // order here must match the list passed to Rapor.
        return string.Join("\nUNION ALL\n", sorular.Select((s, i) =>
            $"SELECT {i} AS i, {Ifade(s.Tablo, s.Yetki, s.Kolon)} AS izin, {Veritabani(s.Tablo)} AS db, {VarMi(s.Tablo, s.Kolon)} AS var"));
    }

    /// <summary>Yoklama satırlarından raporu türetir. Nesnesi olmayan ya da izni belirsiz dönen
    /// sorular eksik sayılmaz, <see cref="MikroYetkiRaporu.Belirsizler"/>'e düşer; gelen satır sayısı
    /// soru sayısını tutmazsa rapor <see cref="MikroYetkiRaporu.Kosamadi(string)"/> olarak döner.</summary>
    public static MikroYetkiRaporu Rapor(
        IReadOnlyList<YetkiSorusu> sorular,
        IEnumerable<(int Indeks, int? Izin, string? Db, bool Var)> satirlar)
    {
        var eksikler = new List<EksikYetki>();
        var belirsizler = new List<YetkiSorusu>();
        var gelen = 0;

        // Indexes outside the question range are ignored and not counted, so stray rows cannot
        // hide a missing one.
        foreach (var (indeks, izin, db, var) in satirlar.OrderBy(s => s.Indeks))
        {
            if (indeks < 0 || indeks >= sorular.Count) continue;
            gelen++;

            // A missing object or a null permission is reported as uncertain rather than missing,
            // so no GRANT is suggested for something that may not exist.
            if (!var || izin is null) { belirsizler.Add(sorular[indeks]); continue; }
            // Any permission value other than 1 counts as missing; a blank database name becomes
            // "" so the script omits USE for it.
            if (izin != 1) eksikler.Add(new EksikYetki(string.IsNullOrWhiteSpace(db) ? "" : db.Trim(), sorular[indeks]));
        }

        // Example: 12 questions but 11 counted rows reports failure instead of a clean result with
        // one question silently unchecked.
        if (gelen != sorular.Count)
            return MikroYetkiRaporu.Kosamadi($"Yoklama eksik döndü: {sorular.Count} sorudan {gelen} satır");
        return new MikroYetkiRaporu(sorular.Count, eksikler, belirsizler, null);
    }

    /// <summary>
    /// Sorular üretilemez ya da yoklama koşamazsa hata rapora GÖMÜLÜR ve
    /// <see cref="MikroYetkiRaporu.Kosamadi(string)"/> olarak döner — iptal dışında denetim çağıranı çökertmez.
    /// </summary>
    public static async Task<MikroYetkiRaporu> DenetleAsync(SqlConnection conn, IReadOnlySet<string> acikModuller, CancellationToken ct, int zamanAsimiSaniye = 30, IEnumerable<MikroYetkisi>? katalog = null)
    {
        try
        {
            var sorular = Sorular(acikModuller, katalog);
            // No open modules needing permissions means a clean report with zero checked, without
            // touching the database.
            if (sorular.Count == 0) return new MikroYetkiRaporu(0, [], [], null);

            var cmd = new SqlCommand(Sorgu(sorular), conn) { CommandTimeout = zamanAsimiSaniye };
            await using (cmd)
            {
                var satirlar = new List<(int Indeks, int? Izin, string? Db, bool Var)>(sorular.Count);
                var r = await cmd.ExecuteReaderAsync(ct);
                await using (r)
                    while (await r.ReadAsync(ct))
                        satirlar.Add((
                            r.GetInt32(0),
                            r.IsDBNull(1) ? null : r.GetInt32(1),
                            r.IsDBNull(2) ? null : r.GetString(2),
                            !r.IsDBNull(3) && r.GetInt32(3) == 1));

                // Reading completes before Rapor so the reader is disposed only after all rows are
                // collected.
                return Rapor(sorular, satirlar);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return MikroYetkiRaporu.Kosamadi(ex.Message);
        }
    }

    /// <summary>
    /// Eksik yetkiler için yetkili bir hesapla koşulacak GRANT betiği — eksik yoksa <c>null</c>.
    /// Veritabanı bilinen eksikler için <c>USE</c> başlığı veritabanı başına bir kez yazılır;
    /// izinler <paramref name="grantHedefi"/>'ne verilir.
    /// </summary>
    public static string? GrantBetigi(IReadOnlyList<EksikYetki> eksikler, string grantHedefi)
    {
        if (eksikler.Count == 0) return null;

        var sb = new StringBuilder();
        sb.Append("-- Eksik Mikro yetkileri. Uygulama bunları KENDİNE VEREMEZ; SSMS'te yetkili bir hesapla ")
          .Append("(sysadmin ya da veritabanının db_owner'ı) koşun, servisi yeniden başlatmak gerekmez.");

        // Ignore-case grouping keeps one USE block per database even if names differ in case; the
        // "" group has no USE and sorts first.
        foreach (var db in eksikler.GroupBy(e => e.Veritabani, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            sb.Append('\n');
            // Doubling "]" keeps a database name containing a bracket inside the quoted
            // identifier.
            if (db.Key.Length > 0) sb.Append("USE [").Append(db.Key.Replace("]", "]]")).Append("];\n");

            // Aynı tablo ve yetki için kolonlar tek GRANT'te birleşir; kolonsuz izin ayrı satırdır.
            foreach (var nesne in db.GroupBy(e => (e.Soru.Tablo.ToUpperInvariant(), e.Soru.Yetki.ToUpperInvariant(), Kolonsuz: e.Soru.Kolon is null)).OrderBy(g => g.Key.Item1, StringComparer.Ordinal).ThenBy(g => g.Key.Item2, StringComparer.Ordinal).ThenBy(g => g.Key.Kolonsuz))
            {
                // Column and column-less permissions on the same table are grouped separately so a
                // table-wide GRANT is not merged with a column list.
                var ilk = nesne.First().Soru;
                var kolonlar = nesne.Key.Kolonsuz ? "" : " (" + string.Join(", ", nesne.Select(e => e.Soru.Kolon).Distinct(StringComparer.OrdinalIgnoreCase)) + ")";
                sb.Append("GRANT ").Append(ilk.Yetki).Append(kolonlar).Append(" ON dbo.").Append(ilk.Tablo).Append(" TO ").Append(grantHedefi).Append(";\n");
            }
        }

        // Trailing newlines are trimmed so the script can be appended to a log message cleanly.
        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// Kurulum bakımında açık modüllerin Mikro izinlerini yoklar ve sonucu loglar: denetim koşamazsa
    /// ya da eksik varsa hata, eksik yoksa uyarı seviyesinde; yoklanamayan izinler ayrıca bildirilir.
    /// </summary>
    public static Task<MikroYetkiRaporu> BakimdaDenetleAsync(SqlConnection conn, IReadOnlySet<string> acikModuller, string firma, ILogger logger, CancellationToken ct)
    {
        return Denetle();

        async Task<MikroYetkiRaporu> Denetle()
        {
            // Never throws except on caller cancellation, so maintenance continues whatever the
            // check returns.
            var rapor = await DenetleAsync(conn, acikModuller, ct, 30);
            if (rapor.Hata is not null)
                logger.LogError("Kurulum bakımı: {Firma} — Mikro yetki denetimi koşulamadı ({Db}): {Hata}. Tur bundan etkilenmez.", firma, conn.Database, rapor.Hata);
            else if (rapor.Eksikler.Count > 0)
                logger.LogError("{Uyari}", EksikUyarisi(firma, rapor, UygulamaSqlGirisi.GrantHedefi(conn.ConnectionString)));
            else
                logger.LogWarning("Kurulum bakımı: {Firma} — Mikro yetki denetimi: {Sayi} izin yoklandı, eksik yok", firma, rapor.Yoklanan);

            // Yoklanamayan izinler eksik sayılmaz, ayrıca bildirilir.
            if (rapor.Belirsizler.Count > 0)
                logger.LogWarning("Kurulum bakımı: {Firma} — {Sayi} Mikro izni yoklanamadı (nesne/kolon bu Mikro'da yok ya da ad çözülemedi; şema denetimine bakın): {Liste}",
                    firma, rapor.Belirsizler.Count, string.Join(", ", rapor.Belirsizler.Take(20).Select(b => b.Etiket)));
            return rapor;
        }
    }

    /// <summary>
    /// Only called when there are missing permissions, so GrantBetigi here does not return null.
    /// </summary>
    public static string EksikUyarisi(string firma, MikroYetkiRaporu rapor, string grantHedefi) =>
        $"Kurulum bakımı: {firma} — Mikro yetkisi EKSİK: {rapor.Eksikler.Count}/{rapor.Yoklanan} izin " +
        $"({string.Join(", ", rapor.EtkilenenModuller)} modülü bu işlemlerde 229/230 alır). Uygulama bu yetkileri " +
        $"kendine VEREMEZ; veritabanı yöneticisi SSMS'te şunu koşmalı:\n" +
        GrantBetigi(rapor.Eksikler, grantHedefi);
}
