/*
 * Counts failed logins per user name in memory and locks a name for 15 minutes once it reaches 5
 * failures. RecordFailure and RecordSuccess change the shared dictionary. IsLockedOut and
 * GetRemainingLockout only read the lock time, although IsLockedOut also removes a record whose
 * lock has ended. Both record methods then call TryCleanup, which sweeps the dictionary at most
 * once every 5 minutes.
 */
using System.Collections.Concurrent;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;

namespace IsYeriApi.Security;

public class LoginAttemptTracker : ILoginAttemptTracker
{
    private const int MaxFailedAttempts = 5;
    private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan EntryStaleAfter = TimeSpan.FromHours(1);
    private static readonly TimeSpan CleanupInterval = TimeSpan.FromMinutes(5);

    private sealed record AttemptRecord(
        int FailedCount,
        DateTime? LockedUntil,
        DateTime LastUpdatedUtc);

    /// <summary>
    /// Keys are compared by DbCollation.Comparer, so two spellings it treats as equal share one
    /// record.
    /// </summary>
    private readonly ConcurrentDictionary<string, AttemptRecord> _attempts = new(DbCollation.Comparer);
    /// <summary>
    /// Ticks of the last sweep are kept as a long so that Interlocked can read and swap them
    /// atomically.
    /// </summary>
    private long _lastCleanupTicksUtc = DateTime.UtcNow.Ticks;

    public bool IsLockedOut(string kullaniciAdi)
    {
        if (!_attempts.TryGetValue(kullaniciAdi, out var record))
            return false;

        if (record.LockedUntil is null)
            return false;

        // The lock ends at exactly LockedUntil; from that instant the call returns false and
        // removes the record.
        if (DateTime.UtcNow < record.LockedUntil.Value)
            return true;

        // Lockout expired — clean up this entry
        _attempts.TryRemove(kullaniciAdi, out _);
        return false;
    }

    public void RecordFailure(string kullaniciAdi)
    {
        var now = DateTime.UtcNow;

        // The first failure starts a record with count 1 and no lock. The update delegate builds a
        // new immutable record, so a retried delegate under contention causes no harm.
        _attempts.AddOrUpdate(
            kullaniciAdi,
            _ => new AttemptRecord(1, null, now),
            (_, existing) =>
            {
                var newCount = existing.FailedCount + 1;
                // Example: 4 earlier failures plus this one gives 5, so the lock runs until now +
                // 15 min. The count keeps rising, so each further failure on a record still
                // present renews the full lock.
                var lockedUntil = newCount >= MaxFailedAttempts
                    ? now.Add(LockoutDuration)
                    : (DateTime?)null;
                return new AttemptRecord(newCount, lockedUntil, now);
            });

        TryCleanup(now);
    }

    public void RecordSuccess(string kullaniciAdi)
    {
        _attempts.TryRemove(kullaniciAdi, out _);
        TryCleanup(DateTime.UtcNow);
    }

    public TimeSpan? GetRemainingLockout(string kullaniciAdi)
    {
        if (!_attempts.TryGetValue(kullaniciAdi, out var record))
            return null;

        if (record.LockedUntil is null)
            return null;

        var remaining = record.LockedUntil.Value - DateTime.UtcNow;
        // Returns null, never zero or a negative span, once the lock has ended.
        return remaining > TimeSpan.Zero ? remaining : null;
    }

    private void TryCleanup(DateTime now)
    {
        // Use Interlocked to make sure only one cleanup runs at a time
        var lastCleanup = Interlocked.Read(ref _lastCleanupTicksUtc);
        var lastCleanupUtc = new DateTime(lastCleanup, DateTimeKind.Utc);

        if (now - lastCleanupUtc < CleanupInterval)
            return;

        // Only the thread whose compare-exchange succeeds sweeps; the others return without
        // waiting.
        if (Interlocked.CompareExchange(ref _lastCleanupTicksUtc, now.Ticks, lastCleanup) != lastCleanup)
            return; // Another thread won the race

        foreach (var (key, record) in _attempts)
        {
            var isLockoutExpired = record.LockedUntil.HasValue && now >= record.LockedUntil.Value;
            // A record untouched for over an hour is dropped even without a lock, e.g. 3 failures
            // made 61 minutes ago are forgotten.
            var isStale = now - record.LastUpdatedUtc > EntryStaleAfter;

            if (isLockoutExpired || isStale)
                _attempts.TryRemove(key, out _);
        }
    }
}
