using Microsoft.Extensions.Hosting;
using System;
using System.Diagnostics.CodeAnalysis;

namespace IsYeriApi.Common;

/// <summary>
/// Hata yanıtı için ortak şema.
/// </summary>
public sealed record ErrorResponse
{
    public bool Hata { get; init; } = true;

    /// <summary>
    /// İstemciye gösterilecek mesaj. Exception zincirinde DB-erişilemez varsa generic
    /// "Sunucu şu anda kapalı" mesajı basar — SQL Server'ın mesajı sızmasın.
    /// </summary>
    public required string Mesaj { get; init; }

    /// <summary>
    /// Sadece Development'ta exception mesajı. Production'da null.
    /// </summary>
    public string? Detay { get; init; }

    /// <summary>
    /// Only a database outage found anywhere in the exception chain replaces the caller's message;
    /// any other failure keeps it, so users see a generic text and never the SQL Server message.
    /// </summary>
    public static ErrorResponse From(string mesaj, Exception ex, IHostEnvironment env) => new()
    {
        Mesaj = VeritabaniErisilemezException.ZincirdeVarMi(ex)
            ? "Sunucu şu anda kapalı. Lütfen birazdan tekrar deneyin."
            : mesaj,
        Detay = env.IsDevelopment() ? ex?.Message : null,
    };

    /// <summary>
    /// For errors with no exception, so Detay is always null.
    /// </summary>
    public static ErrorResponse Of(string mesaj) => new() { Mesaj = mesaj };
}
