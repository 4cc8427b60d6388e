/*
 * Declares immutable result records for the service: synonym setup counts and lists, target
 * registration warnings with an optional stop reason, snapshots of a target's state and access,
 * and the auto-close outcome.
 */
namespace IsYeriApi.Application.Services;

public sealed record SynonymKurulumSonucu(
    int Acilan,
    int YenidenHedeflenen,
    IReadOnlyList<string> EskiHedefler)
{
    public IReadOnlyList<string> YalnizDusenler { get; init; } = [];
    public IReadOnlyList<string> Hatalar { get; init; } = [];
    public IReadOnlyList<string> DusenBatchler { get; init; } = [];
    public string? KilitNotu { get; init; }
    public IReadOnlyList<(string hedef, int flags)> YanlisHedefliler { get; init; } = [];
    public bool EksiklerAcilmadi { get; init; }
    public bool Kismi { get; init; }
}

public sealed record HedefKaydiSonucu(IReadOnlyList<string> Uyarilar, string? Durdur);

public sealed record EskiHedefDurumu(
    bool Var,
    bool Kullanilan,
    bool Erisim,
    bool Gorur,
    string? Login,
    string? Kullanici,
    bool UrunKimligi,
    bool Sysadmin,
    string Durum,
    string KullaniciErisimi = "MULTI_USER");

public sealed record HedefErisimi(
    int? Erisim,
    string Durum,
    string KullaniciErisimi,
    string? Login,
    bool Gorur)
{
    /// <summary>
    /// True when Erisim is 1, or when Erisim is null and Gorur is false; for example null with
    /// Gorur true gives false, and 0 always gives false.
    /// </summary>
    public bool Girilebilir => Erisim == 1 || (Erisim is null && !Gorur);
}

/// <summary>Arka plan otomatik-kapatici sonucu: temizlendi mi + uyari metni.</summary>
public sealed record AutoCloseSonucu(bool Kapatildi, string? Uyari)
{
    /// <summary>
    /// Shared "nothing done" result; because records compare by value, any new(false, null) equals
    /// it.
    /// </summary>
    public static readonly AutoCloseSonucu Dokunulmadi = new(false, null);
}
