namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Son BKM-BIN senkron durumu: aralık ve log tablolarının varlığı ile
/// son deneme zamanı.
/// </summary>
public sealed record BinSenkronDurumRow(
    bool AralikTablosuVar,
    bool LogTablosuVar,
    DateTime? SonDeneme);
