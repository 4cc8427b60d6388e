using System;
using System.Collections.Generic;

namespace IsYeriApi.Contracts.Pos;

/// <summary>
/// Bir taksit sayısı için komisyon dahil/hariç bilgisi.
/// </summary>
public record KomisyonDahilTaksitDurumDto
{
    /// <summary>
    /// Each entry describes one instalment count; Oran is a percentage, so 2.5 means 2.5 percent,
    /// not 0.025.
    /// </summary>
    public int Taksit { get; init; }

    /// <summary>Bu taksit için komisyon dahil mi?</summary>
    public bool KomisyonDahil { get; init; }

    /// <summary>Bu taksit için komisyon oranı (%).</summary>
    public decimal Oran { get; init; }
}

/// <summary>
/// Kasa+bankaPos kombinasyonu için çözümlenmiş komisyon dahil haritası.
/// Frontend'de bir taksit seçildiğinde otomatik olarak komisyon dahil/hariç olup olmadığını belirlemek için kullanılır.
/// </summary>
public record KomisyonDahilCozumDto
{
    /// <summary>Maksimum taksit sayısı.</summary>
    public int MaxTaksit { get; init; }

    /// <summary>
    /// Kaynak türü; varsayılan "yok".
    /// </summary>
    public string Kaynak { get; init; } = "yok";

    /// <summary>
    /// Taksit bazında komisyon dahil durumları.
    /// </summary>
    public IReadOnlyList<KomisyonDahilTaksitDurumDto> Taksitler { get; init; } = Array.Empty<KomisyonDahilTaksitDurumDto>();
}
