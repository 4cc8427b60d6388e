using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace IsYeriApi.Common;

/// <summary>
/// Gömülü kaynaktan okunan SQL şema betiği. Kaynak adı
/// <c>IsYeriApi.Sema.&lt;Klasör&gt;.&lt;Dosya&gt;.sql</c> biçimindedir.
/// </summary>
public sealed record SemaBetigi(string Klasor, string Dosya, string Icerik)
{
    /// <summary>Betiğin klasör/dosya anahtarı: <c>Tablolar/arac_nitelik_tanimlari.sql</c>.</summary>
    public string Anahtar => Klasor + "/" + Dosya;

    /// <summary>İçeriğin UTF-8 SHA-256 özeti, küçük harfli hex.</summary>
    public string Sha256 =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Icerik)));
}

/// <summary>
/// Şema betiklerini derleme kümesine gömülü kaynak olarak okur ve SQL Server'ın
/// anlamadığı <c>GO</c> sınırlarından ayırır.
/// </summary>
public static class SemaBetikleri
{
    private const string Onek = "IsYeriApi.Sema.";

    /// <summary>Klasörlerin kuruluş sırası: tablolar, ekler, görünümler, ilişkiler, tohum.</summary>
    public static readonly string[] KlasorSirasi =
        { "Tablolar", "Ekler", "Gorunumler", "Iliskiler", "Tohum" };

    public static IReadOnlyList<SemaBetigi> Yukle(Assembly? assembly = null)
    {
        var kume = assembly ?? typeof(SemaBetikleri).Assembly;
        var liste = new List<SemaBetigi>();
        foreach (var gomulu in kume.GetManifestResourceNames())
        {
            if (!gomulu.StartsWith(Onek, StringComparison.Ordinal) || !gomulu.EndsWith(".sql", StringComparison.Ordinal))
                continue;
            // After the prefix, the text up to the first dot is the folder and the rest is the
            // file. "Tablolar.x.sql" gives folder "Tablolar" and file "x.sql".
            var govde = gomulu.Substring(Onek.Length);
            var ayrac = govde.IndexOf('.');
            // A missing folder segment (dot at index 0) or no dot at all is skipped rather than
            // thrown.
            if (ayrac <= 0)
                continue;
            var klasor = govde.Substring(0, ayrac);
            var dosya = govde.Substring(ayrac + 1);
            // A name listed in the manifest that still returns no stream is treated as an error,
            // not skipped.
            using var akim = kume.GetManifestResourceStream(gomulu)
                ?? throw new InvalidOperationException("Gömülü kaynak açılamadı: " + gomulu);
            using var okuyucu = new StreamReader(akim, Encoding.UTF8);
            liste.Add(new SemaBetigi(klasor, dosya, okuyucu.ReadToEnd()));
        }

        // Klasör önceliği kuruluş sırasıyla; aynı klasörde dosya adına göre ve sabit.
        return liste
            .OrderBy(b => Array.IndexOf(KlasorSirasi, b.Klasor) is var i && i >= 0 ? i : KlasorSirasi.Length)
            .ThenBy(b => b.Dosya, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Matches only when GO is the whole line, optionally with a repeat count and a trailing "--"
    /// comment. "GO 5" also splits, but the count is ignored and the batch is not repeated.
    /// </summary>
    private static readonly Regex GoSatiri = new(
        @"^\s*GO(\s+\d+)?\s*(--.*)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Satır başı <c>GO</c> ile (isteğe bağlı yineleme sayısı ve sonundaki <c>--</c>
    /// yorumuyla) ayrılmış parçalara bölünür. Satır içindeki <c>go</c> kelimesi ve
    /// <c>--GO --</c> yorumu bölünmeye sebep olmaz. Boş parçalar atlanır.
    /// </summary>
    public static IReadOnlyList<string> GoAyir(string sql)
    {
        var batch = new List<string>();
        var biriktir = new StringBuilder();
        foreach (var ham in sql.Split('\n'))
        {
            // Removes the \r left over from CRLF endings after splitting on \n; otherwise the
            // regex's $ would not match.
            var satir = ham.TrimEnd('\r');
            if (GoSatiri.IsMatch(satir))
            {
                Ekle(biriktir);
                // The separator line itself is never added to any batch.
                biriktir.Clear();
                continue;
            }
            biriktir.AppendLine(satir);
        }
        // Flushes the text after the last GO; a script with no GO comes back as a single batch.
        Ekle(biriktir);
        return batch;

        void Ekle(StringBuilder sb)
        {
            var govde = sb.ToString();
            // Whitespace-only parts, such as those between two consecutive GO lines, are dropped.
            if (!string.IsNullOrWhiteSpace(govde))
                batch.Add(govde.Trim());
        }
    }
}
