using System.Collections.Generic;
using System.Linq;

namespace IsYeriApi.Application.Services;

/// <summary>A4 tablolarda sütun genişliği dağıtımı: taban genişlikler ayrıldıktan sonra kalan
/// alan içerik taşmalarına (Fazla) verilir; yetmezse öncelikli sütunlara öncelik tanınır.
/// Ölçüm = <see cref="Sutun.Gor"/> + <see cref="OlcPt"/>.</summary>
public static class PdfSutunGenislik
{
    /// <summary>
    /// Bir santimetre 72/2,54 pt eder; A4 genişliği 21 cm'nin pt karşılığıdır.
    /// </summary>
    public const float PtPerCm = 28.346457f;
    public const float A4WidthPt = 595.276f;

    /// <summary>Esnek alan: A4 − 2×marjin − sabitPt.</summary>
    public static float EsnekAlanPt(float marginHCm, float sabitPt = 0f)
        => A4WidthPt - 2f * marginHCm * PtPerCm - sabitPt;

    /// <summary>Sütun dağılımı: toplamPt tablonun toplam genişliği. Tabanlar sığmazsa her sütun
    /// tabanında kalır; taşmalar sığarsa her sütun talebine genişler ve artan alan dolu sütunlara
    /// Pay oranında dağıtılır (hiçbiri dolu değilse artan sütuna eklenir). Çıktı her sütunun
    /// Genislik'ine yazılır.</summary>
    public static void Paylastir(float toplamPt, IReadOnlyList<Sutun> sutunlar, Sutun? artan = null)
    {
        float kalan = toplamPt - sutunlar.Sum(c => c.Taban), fazlaSum, oncelikliFazla, butce, payToplami;
        if (kalan <= 0f)                                     // tabanlar bile sığmıyor
        { foreach (var c in sutunlar) c.Genislik = c.Taban; return; }
        fazlaSum = sutunlar.Sum(c => c.Fazla);
        if (fazlaSum <= kalan)                               // gevşek: talep + artan alan Pay oranında
        {
            float artanPay = kalan - fazlaSum;
            // Pay yalnız en az bir dolu hücre görmüş sütunlar arasında bölünür; boş sütunlar
            // talebinde kalır.
            var payfazla = sutunlar.Where(c => c.Dolu).Sum(c => c.Pay);
            foreach (var c in sutunlar) { float p = c.Dolu ? c.Pay : 0f; c.Genislik = c.Talep + (payfazla > 0f ? artanPay * p / payfazla : 0f); }
            if (payfazla <= 0f && artan != null) artan.Genislik += artanPay;  // hiçbiri dolu değil → artan al
            return;
        }
        oncelikliFazla = sutunlar.Where(c => c.Oncelikli).Sum(c => c.Fazla);
        // Örneğin kalan 50, öncelikli taşmalar 40 ve 20 ise öncelikliler 33,3 ve 16,7 alır,
        // diğerleri tabanda kalır.
        if (oncelikliFazla >= kalan)                         // öncelikliler bile sığmıyor: kalan alan yalnız onlara, taşma oranında
        { foreach (var c in sutunlar) c.Genislik = c.Taban + (c.Oncelikli && oncelikliFazla > 0f ? kalan * c.Fazla / oncelikliFazla : 0f); return; }
        butce = kalan - oncelikliFazla;                      // kalan bütçe diğer sütunlara taşma oranında
        payToplami = fazlaSum - oncelikliFazla;
        // Öncelikliler tam talebini alır, kalan bütçe diğer sütunlara taşma oranında bölünür; bu
        // dalda payToplami kalan bütçeden büyük olduğundan hiçbir sütun talebini aşmaz.
        foreach (var c in sutunlar) c.Genislik = c.Oncelikli ? c.Talep : c.Taban + (payToplami > 0f ? butce * c.Fazla / payToplami : 0f);
    }

    /// <summary>Metin-pt ölçüsü: satır kırılımlı en uzun satır + hücre pad'i + sabit pay.</summary>
    public static float OlcPt(string metin, float fontPt, float padPt = 6f)
    {
        float enUzun = 0f;
        foreach (var satir in metin.Split('\n')) enUzun = System.Math.Max(enUzun, MetinPt(satir, fontPt));
        // Sonuç en uzun satır, padding ve 3 pt sabit paydan oluşur; "abc" için 9 pt fontta
        // 3×0,54×9 + 6 + 3 = 23,58 pt.
        return enUzun + padPt + 1f + 2f;
    }

    /// <summary>Yaklaşık metin genişliği: karakter başına em genişliği × font boyutu.</summary>
    public static float MetinPt(string metin, float fontPt)
    {
        float em = 0f;
        foreach (var ch in metin) em += KarakterEm(ch);
        return em * fontPt;
    }
    /// <summary>
    /// Genişlikler yaklaşık em oranlarıdır; listede olmayan her karakter 0,54 em sayılır. Kolların
    /// sırası önemlidir: büyük harf aralığı, kendinden önce eşleşen dar ve geniş harflerden sonra
    /// gelir.
    /// </summary>
    private static float KarakterEm(char ch) => ch switch
    {
        ' ' => .30f,
        'i' or 'l' or 'j' or 'I' or '!' or '\'' or ',' or '.' or ':' or ';' or '|' or 'İ' or 'ı' => .30f,
        '(' or ')' or '-' or '/' or '\\' or '[' or ']' or 'f' or 'r' or 't' => .36f,
        '–' => .55f,
        '—' => 1.00f,
        'm' or 'w' or 'M' or 'W' or '@' => .86f,
        'C' or 'D' or 'G' or 'H' or 'N' or 'O' or 'Q' or 'R' or 'U' or 'Ç' or 'Ö' or 'Ü' or 'Ğ' => .75f,
        '%' => .89f,
        '0' or '1' or '2' or '3' or '4' or '5' or '6' or '7' or '8' or '9' => .56f,
        '+' or '<' or '=' or '>' => .58f,
        'Ş' or (>= 'A' and <= 'Z') => .68f,
        _ => .54f,
    };

    public sealed class Sutun
    {
        private readonly float _fontPt, _padPt;
        public float Taban { get; }
        public float Tavan { get; }
        public float Pay { get; }
        public bool Oncelikli { get; }
        public float Talep { get; private set; }
        public float Genislik { get; internal set; }
        public bool Dolu { get; private set; }
        public Sutun(string baslik, float taban, float tavan, float pay, float fontPt,
                     float padPt = 6f, bool oncelikli = false)
        {
            Taban = taban; Tavan = tavan; Pay = pay; Oncelikli = oncelikli;
            _fontPt = fontPt; _padPt = padPt;
            // Başlangıç talebi başlık ölçüsünün Tavan'a kırpılıp Taban'a yükseltilmiş halidir,
            // böylece başlık her zaman hesaba girer.
            Talep = System.Math.Max(Taban, System.Math.Min(Tavan, OlcPt(baslik, fontPt, padPt)));
        }
        public void Gor(string? metin)
        {
            // Boş ya da null metin sütunu dolu saymaz ve talebi değiştirmez.
            if (string.IsNullOrEmpty(metin)) return;
            Dolu = true;
            // Talep yalnız artar; tek bir uzun hücre Tavan'ı aşamaz, ama Tavan Taban'dan küçükse
            // talep yine Taban'da kalır.
            Talep = System.Math.Max(Talep, System.Math.Min(Tavan, OlcPt(metin, _fontPt, _padPt)));
        }
        internal float Fazla => System.Math.Max(0f, Talep - Taban);
    }
}
