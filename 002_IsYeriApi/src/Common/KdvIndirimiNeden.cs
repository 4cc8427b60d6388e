namespace IsYeriApi.Common;

/// <summary>KDV indirimi dekontunun kesilememe nedeni (<see cref="KdvIndirimiException"/>).</summary>
public enum KdvIndirimiNeden
{
    GecersizIstek,
    Bulunamadi,
    FaturaUygunDegil,
    ZatenVar,
    SablonYok
}
