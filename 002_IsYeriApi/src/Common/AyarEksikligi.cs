/*
 * Suppresses repeated warnings about settings. Logla keeps one process-wide set keyed by the
 * setting key alone. Uyar keeps a separate set for each logger instance, keyed by both key and
 * message.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Common;

public interface IAyarEksikHatasi
{
    string Anahtar { get; }
    string Message { get; }
}

/// <summary>Eksik ayar uyarısı süreç başına ve anahtar başına bir KEZ yazılır.</summary>
public static class AyarEksikligi
{
    static readonly ConcurrentDictionary<string, byte> Loglanan = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

    public static bool Logla(ILogger logger, string anahtar, string mesaj)
    {
        // TryAdd is thread-safe, so only the first caller for a key logs and gets true; later
        // calls return false whatever their message or logger, and keys ignore case.
        if (!Loglanan.TryAdd(anahtar, 0)) return false;
        logger.LogWarning("Ayar eksik: {Anahtar} — ilgili yazma ucu bu ayar yapılana kadar reddediyor ({Mesaj}). Bu uyarı süreç başına bir kez yazılır.", anahtar, mesaj);
        return true;
    }

    public static bool Logla(ILogger logger, IAyarEksikHatasi hata)
        => Logla(logger, hata.Anahtar, hata.Message);

    /// <summary>Her logger için her anahtar–mesaj çifti bir kez uyarılır.</summary>
    static readonly ConditionalWeakTable<ILogger, ConcurrentDictionary<string, byte>> Uyarilanlar
        = new ConditionalWeakTable<ILogger, ConcurrentDictionary<string, byte>>();

    public static bool Uyar(ILogger logger, string anahtar, string mesaj)
    {
        // Because entries are tied to the logger object, a new logger instance starts with an
        // empty set, and the same warning can be written again.
        var buLogger = Uyarilanlar.GetValue(logger, _ => new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase));
        // Key and message are joined with "|", and the comparer ignores case for the whole
        // combined string.
        if (!buLogger.TryAdd(anahtar + "|" + mesaj, 0)) return false;
        logger.LogWarning("Ayar uyarısı: {Anahtar} — {Mesaj} Bu uyarı süreç başına bir kez yazılır.", anahtar, mesaj);
        return true;
    }
}
