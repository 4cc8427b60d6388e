namespace IsYeriApi.Application.Services;

/// <summary>
/// Kurulum sihirbazı ile çalışma zamanı bakım işlerini (sql-import / sql-import-cancel / sql-import-discard)
/// süreç içinde tek bir kilitle sıralar.
///
/// — Sihirbaz, "Çalıştır"a girişte başka bir sihirbaz sürüyorsa <b>beklemeden</b> döner; bir bakım sürüyorsa
///   en fazla verilen süre kadar bekler.
/// — Bakım işleri kilidi <b>bekleyerek</b> alır (<see cref="BakimIcinAlAsync"/>).
/// Alınan bilet dispose edilince kilit serbest bırakılır.
/// </summary>
public sealed class KurulumDdlKilidi
{
    private int _sihirbaz;
    private readonly SemaphoreSlim _kilit = new(1, 1);

    public static KurulumDdlKilidi Surec { get; } = new();

    public enum Sonuc
    {
        Alindi,             // kilidi aldı; dışarı çıkınca sarmalayan kod serbest bırakır (IDisposable)
        SihirbazKosuyor,    // biri Çalıştır'a basmış, henüz bitmemiş
        BakimKosuyor        // bir bakım işlemi devam ediyor
    }


    /// <summary>Sihirbaz "Çalıştır"a basınca kilidi alır. Başka bir sihirbaz sürüyorsa beklemeden döner;
    /// bir bakım sürüyorsa en fazla <paramref name="bekleme"/> kadar bekler.</summary>
    public async Task<(Sonuc Sonuc, IDisposable? Bilet)> SihirbazIcinAlAsync(TimeSpan bekleme, CancellationToken ct)
    {
        // The flag is claimed before waiting on the semaphore, so a second wizard is turned away
        // at once even while the first is still waiting for a maintenance run.
        if (Interlocked.CompareExchange(ref _sihirbaz, 1, 0) != 0)
            return (Sonuc.SihirbazKosuyor, null);
        try
        {
            if (!await _kilit.WaitAsync(bekleme, ct))
            {
                // Sihirbaz işaretini düşür, sonraki çağrılar yeniden deneyebilsin
                Volatile.Write(ref _sihirbaz, 0);
                return (Sonuc.BakimKosuyor, null);
            }
        }
        catch
        {
            // A timeout or cancelled wait must clear the flag too; otherwise every later wizard
            // call would get SihirbazKosuyor forever.
            Volatile.Write(ref _sihirbaz, 0);
            throw;
        }
        return (Sonuc.Alindi, new Bilet(() =>
        {
            // The semaphore is released before the flag is cleared, so a new wizard that sees the
            // flag free never finds the lock still held by this run.
            _kilit.Release();
            Volatile.Write(ref _sihirbaz, 0);
        }));
    }

    /// <summary>Bir import/iptal/temizle bakım işi için kilidi bekleyerek alır.</summary>
    public async Task<IDisposable> BakimIcinAlAsync(CancellationToken ct)
    {
        // No timeout here: maintenance waits as long as a wizard holds the lock, until ct is
        // cancelled.
        await _kilit.WaitAsync(ct);
        return new Bilet(() => _kilit.Release());
    }

    private sealed class Bilet : IDisposable
    {
        private Action? _birak;
        public Bilet(Action birak) => _birak = birak;
        /// <summary>
        /// Exchange makes Dispose idempotent: a second call finds null and cannot release the
        /// semaphore twice.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _birak, null)?.Invoke();
    }
}
