/*
 * Immutable set of seven TimeSpan settings whose parameterless constructor supplies defaults.
 * Callers can override any of them one at a time with object-initializer syntax, because every
 * property has an init accessor.
 */
using System;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Being a record, two instances with the same seven values compare equal, and a with-expression
/// copies all seven fields.
/// </summary>
public sealed record TunelZamanlari
{
    readonly TimeSpan toplam;
    readonly TimeSpan komut;
    readonly TimeSpan sc;
    readonly TimeSpan durmaBekleme;
    readonly TimeSpan silinmeBekleme;
    readonly TimeSpan baslamaBekleme;
    readonly TimeSpan aralik;

    public TimeSpan Toplam
    {
        get => toplam;
        init => toplam = value;
    }

    public TimeSpan Komut
    {
        get => komut;
        init => komut = value;
    }

    public TimeSpan Sc
    {
        get => sc;
        init => sc = value;
    }

    public TimeSpan DurmaBekleme
    {
        get => durmaBekleme;
        init => durmaBekleme = value;
    }

    public TimeSpan SilinmeBekleme
    {
        get => silinmeBekleme;
        init => silinmeBekleme = value;
    }

    public TimeSpan BaslamaBekleme
    {
        get => baslamaBekleme;
        init => baslamaBekleme = value;
    }

    public TimeSpan Aralik
    {
        get => aralik;
        init => aralik = value;
    }

    /// <summary>
    /// Defaults are Toplam 100 s, Komut 45 s, Sc 15 s, DurmaBekleme 30 s, SilinmeBekleme 15 s,
    /// BaslamaBekleme 30 s and Aralik 1 s. Init accessors run after this constructor, so new
    /// TunelZamanlari { Komut = TimeSpan.FromSeconds(60) } gives Komut 60 s and keeps the other six
    /// defaults.
    /// </summary>
    public TunelZamanlari()
    {
        toplam = TimeSpan.FromSeconds(100);
        komut = TimeSpan.FromSeconds(45);
        sc = TimeSpan.FromSeconds(15);
        durmaBekleme = TimeSpan.FromSeconds(30);
        silinmeBekleme = TimeSpan.FromSeconds(15);
        baslamaBekleme = TimeSpan.FromSeconds(30);
        aralik = TimeSpan.FromSeconds(1);
    }
}
