namespace IsYeriApi.Infrastructure.Messaging;

using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// FCM rölesi için süreç içi koruma durumu:
/// <list type="bullet">
///   <item>devre kesici — sistemik hatadan sonra <see cref="DevreSuresi"/> boyunca röle
///     çağrılmaz; çağıran gönderimi "gönderilmedi" sayar.</item>
///   <item>log tekilleştirme — aynı anahtar için verilen aralıkta tek log.</item>
///   <item>bir kerelik uyarılar — anahtar başına süreçte bir kez.</item>
/// </list>
/// Durum yalnız bellekte tutulur; süreç yeniden başlayınca sıfırlanır.
/// </summary>
public sealed class FcmRoleDurumu
{
    // Tekilleştirme sözlüğü bu sayıya ulaşınca yeni anahtar gelirse temizlenir.
    private const int AzamiKismaAnahtari = 256;

    /// <summary>
    /// Example: after DevreyiAc at 12:00:00, calls are skipped until 12:01:00. From then on all
    /// calls go to the relay again, with no half-open trial step.
    /// </summary>
    public static readonly TimeSpan DevreSuresi = TimeSpan.FromSeconds(60);

    private readonly TimeProvider _zaman;
    private readonly Lock _kilit = new();

    // Devre hiç açılmadıysa null.
    private DateTimeOffset? _devreAcilis;
    /// <summary>
    /// Key → time of its last allowed log.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _sonLog;
    private readonly HashSet<string> _ilkler;

    public FcmRoleDurumu(TimeProvider zaman)
    {
        _zaman = zaman;
        _sonLog = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        _ilkler = new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>Devre şu an AÇIK mı (çağıran İSTEĞİ ATLAR + "gönderilmedi" sayar)?</summary>
    public bool DevreAcik()
    {
        lock (_kilit)
        {
            return _devreAcilis is { } acilis && _zaman.GetUtcNow() - acilis < DevreSuresi;
        }
    }

    /// <summary>Devreyi şu andan itibaren <see cref="DevreSuresi"/> boyunca açar.</summary>
    public void DevreyiAc()
    {
        lock (_kilit)
        {
            // Calling this while the circuit is already open restarts the 60-second window from
            // now.
            _devreAcilis = _zaman.GetUtcNow();
        }
    }

    /// <summary>Anahtar bu aralıkta HENÜZ loglanmadıysa true (ve zamanı kaydedilir) — yoksa false.
    /// Sözlük <see cref="AzamiKismaAnahtari"/> sınırındayken yeni bir anahtar gelirse sözlük
    /// temizlenir.</summary>
    public bool LogYazilsinMi(string anahtar, TimeSpan aralik)
    {
        lock (_kilit)
        {
            var simdi = _zaman.GetUtcNow();
            // Example: with a 10-minute interval and a log at 12:00, calls return false until
            // 12:10 and true from 12:10 on.
            if (_sonLog.TryGetValue(anahtar, out var son) && simdi - son < aralik)
            {
                return false;
            }

            // Only a new key triggers the clear. It forgets every key at once, so all of them may
            // log again right away.
            if (_sonLog.Count >= AzamiKismaAnahtari && !_sonLog.ContainsKey(anahtar))
            {
                _sonLog.Clear();
            }

            _sonLog[anahtar] = simdi;
            return true;
        }
    }

    /// <summary>Anahtar bu süreçte İLK KEZ görülüyorsa true.</summary>
    public bool IlkKezMi(string anahtar)
    {
        lock (_kilit)
        {
            // This set is never trimmed and grows by one entry per distinct key.
            return _ilkler.Add(anahtar);
        }
    }
}
