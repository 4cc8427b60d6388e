namespace IsYeriApi.Common;

/// <summary>
/// Belge cari taşımasının reddedilme nedeni; <see cref="BelgeCariTasimaException.HttpKodu"/> buna göre seçilir.
/// </summary>
public enum BelgeCariTasimaNeden
{
    GecersizIstek,
    Bulunamadi,
    BelgeUygunDegil,
    MuhKoduUyusmuyor,
    GidenBelge,
}
