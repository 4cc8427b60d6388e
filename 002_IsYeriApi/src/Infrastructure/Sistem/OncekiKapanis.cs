namespace IsYeriApi.Infrastructure.Sistem;

/// <summary>Önceki API sürecinin nasıl kapandığı.</summary>
public enum OncekiKapanis
{
    /// <summary>Çalışma işareti kalmamış: süreç düzgün çıktı.</summary>
    Temiz,

    /// <summary>Kapanış başlamıştı (servis durdurma, güncelleme).</summary>
    Planli,

    /// <summary>Süreç kendi başına öldü.</summary>
    Surec,

    /// <summary>Süreç, makine kapanırken ya da çökerken onunla gitti.</summary>
    Makine,
}
