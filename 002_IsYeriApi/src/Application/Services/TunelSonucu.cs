/*
 * Immutable result record carrying a status string, a message and an optional list of
 * TunelElleKomut. It is written with explicit backing fields but behaves like a positional record:
 * init-only properties, a matching constructor and Deconstruct.
 */
using System.Collections.Generic;
using IsYeriApi.Common;

namespace IsYeriApi.Application.Services;

public sealed record TunelSonucu
{
    readonly string durum;
    readonly string mesaj;
    readonly IReadOnlyList<TunelElleKomut>? elleKomutlar;

    public TunelSonucu(
        string Durum,
        string Mesaj,
        IReadOnlyList<TunelElleKomut>? ElleKomutlar = null)
    {
        this.durum = Durum;
        this.mesaj = Mesaj;
        this.elleKomutlar = ElleKomutlar;
    }

    public string Durum
    {
        get => this.durum;
        init => this.durum = value;
    }

    public string Mesaj
    {
        get => this.mesaj;
        init => this.mesaj = value;
    }

    public IReadOnlyList<TunelElleKomut>? ElleKomutlar
    {
        get => this.elleKomutlar;
        init => this.elleKomutlar = value;
    }

    /// <summary>
    /// True only when the list is non-null and has at least one element; both a null list and an
    /// empty list give false.
    /// </summary>
    public bool ElleKurulumGerekir => this.ElleKomutlar is { Count: > 0 };

    /// <summary>
    /// The out parameters follow the constructor's order, so var (d, m, k) = sonuc unpacks the same
    /// three values.
    /// </summary>
    public void Deconstruct(out string Durum, out string Mesaj, out IReadOnlyList<TunelElleKomut>? ElleKomutlar)
    {
        Durum = this.Durum;
        Mesaj = this.Mesaj;
        ElleKomutlar = this.ElleKomutlar;
    }
}
