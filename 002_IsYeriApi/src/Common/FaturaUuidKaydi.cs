namespace IsYeriApi.Common;

/// <summary>Bir faturanın seri/sıra ile UUID, durum ve GİB numarası kaydı.</summary>
public sealed record FaturaUuidKaydi(
    long Id,
    string Seri,
    int Sira,
    string Uuid,
    string Durum,
    string? GibNo);
