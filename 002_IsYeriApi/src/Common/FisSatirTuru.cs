namespace IsYeriApi.Common;

/// <summary>Üretilen muhasebe fişi satırının türü.</summary>
public enum FisSatirTuru
{
    /// <summary>Cari borç satırı.</summary>
    Cari,
    /// <summary>Hesaplanan KDV alacağı (matrah 4. miktar kolonunda).</summary>
    Kdv,
    /// <summary>Satış hesabı alacağı (miktar kolonlarıyla).</summary>
    Satis,
    /// <summary>Kuruş tamponu (kur farkı satırı olarak yazılır).</summary>
    Tampon
}
