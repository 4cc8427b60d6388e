using System.Collections.Concurrent;
using IsYeriApi.Common;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Operatörün GİB numara kayması onayları (süreç ömrü boyunca bellekte). Onay, verildiği andaki
/// serinin son GİB sırası için geçerlidir: sayaç ilerlerse belgenin alacağı numara değişir ve onay
/// düşer.
/// </summary>
public sealed class FaturaGibNoOnaylari
{
    private readonly ConcurrentDictionary<(string Seri, int Sira), (int SonGibSira, string? Kullanici)> _onaylar = new();

    /// <summary>Belge için verilmiş ve serinin GİB sayacı o günden beri ilerlememiş bir onay var mı.</summary>
    public bool Gecerli(FaturaGonderimDurumu? d)
        => d is not null
           && _onaylar.TryGetValue(Anahtar(d.Seri, d.Sira), out var onay)
           && onay.SonGibSira == d.SonGibSira;

    /// <summary>
    /// Kaymayı onaylar. Belge GİB'den kendi numarasını alacaksa (ya da serinin GİB sayacı henüz
    /// bilinmiyorsa) onaylanacak kayma yoktur: false.
    /// </summary>
    public bool Onayla(FaturaGonderimDurumu d, string? kullanici)
    {
        if (d.SonGibSira is not { } sonGib || sonGib + 1 == d.Sira) return false;
        _onaylar[Anahtar(d.Seri, d.Sira)] = (sonGib, kullanici);
        return true;
    }

    public string? Onaylayan(string seri, int sira)
        => _onaylar.TryGetValue(Anahtar(seri, sira), out var onay) ? onay.Kullanici : null;

    private static (string, int) Anahtar(string seri, int sira) => ((seri ?? "").Trim().ToUpperInvariant(), sira);
}
