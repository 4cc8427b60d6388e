namespace IsYeriApi.Common;

/// <summary>
/// Cari virmanın reddedilme nedeni; <see cref="CariVirmanException.HttpKodu"/> buna göre seçilir.
/// </summary>
public enum CariVirmanNeden
{
    GecersizIstek,
    Bulunamadi,
    UygunDegil,
    ZatenVar,
    SablonYok,
}
