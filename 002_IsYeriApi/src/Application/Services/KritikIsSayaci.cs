using System.Collections.Concurrent;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Uygulamanın belleğindeki açık kritik işleri sayar (fatura / mal alım / kasa belgesi).
/// Uygulama güncellemesi sırasında: kapanış başladıysa yeni iş kabul edilmez;
/// Açık() == 0 olana kadar beklenebilir; bellekteki iş bitince ayrıca kapatma/yeniden başlatma yapilmaz.
/// </summary>
public sealed class KritikIsSayaci
{
    private readonly ConcurrentDictionary<long, string> _acikIsler = new();
    private long _sonrakiId;
    private int _kapanis;
    private int _biten;

    /// <summary>
    /// Reads the live count; with concurrent starts it is a snapshot, so waiters should poll until
    /// it reaches zero.
    /// </summary>
    public int Acik => _acikIsler.Count;

    /// <summary>Süren kritik işlerin etiketleri, başlama sırasına göre.</summary>
    public IReadOnlyList<string> AcikIsAdlari =>
        _acikIsler.OrderBy(p => p.Key).Select(p => p.Value).ToArray();

    public int Biten => Volatile.Read(ref _biten);

    public bool KapanisBasladi => Volatile.Read(ref _kapanis) != 0;

    public bool YeniIsAlinabilir => !KapanisBasladi;

    /// <summary>Kapanış başladığını işaretler; yeni kritik iş alınamaz.</summary>
    public void KapanisBasladiIsaretle() => Interlocked.Exchange(ref _kapanis, 1);

    /// <summary>İşlem başlarken çağrılır; using bitince işlem süren adet düşürülür.</summary>
    public IDisposable Basla(string etiket)
    {
        // Ids only increase, so ordering by key in AcikIsAdlari gives start order; a label may
        // repeat because each start gets its own id.
        var id = Interlocked.Increment(ref _sonrakiId);
        // Registration is not refused here even after KapanisBasladiIsaretle; callers must check
        // YeniIsAlinabilir first.
        _acikIsler[id] = etiket;
        return new Kayit(this, id);
    }

    private void Bitir(long id)
    {
        // TryRemove makes a second Dispose of the same Kayit a no-op, so Biten counts each job at
        // most once.
        if (_acikIsler.TryRemove(id, out _))
            Interlocked.Increment(ref _biten);
    }

    private sealed class Kayit : IDisposable
    {
        private readonly KritikIsSayaci _sahip;
        private readonly long _id;

        public Kayit(KritikIsSayaci sahip, long id)
        {
            _sahip = sahip;
            _id = id;
        }

        public void Dispose() => _sahip.Bitir(_id);
    }
}
