namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Portal ödemesinin yazılacağı carinin çözüm durumu.
/// </summary>
public enum MusteriOdemeCariDurum
{
    Bulundu,
    /// <summary>Hesabın 120.* carisi yok.</summary>
    Yok,
    /// <summary>Birden çok aday var, hiçbiri hesaba bağlı değil ve seçim gelmedi.</summary>
    Belirsiz,
    /// <summary>İstemcinin seçtiği cari hesabın kümesinde değil.</summary>
    SecimGecersiz
}
