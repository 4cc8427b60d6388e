/*
 * Writes log lines from any thread into one daily file through a bounded queue that a single
 * background task drains. Loggers, one per category, format each entry and hand it to the provider
 * with its timestamp. The background loop opens or rotates the file by the entry's date and
 * buffers writes. It flushes them by count, by elapsed time, or when a barrier entry from
 * FlushAsync arrives. Any line or error that cannot reach the file goes to standard output
 * instead. Disposal, also hooked to process exit, completes the queue and waits a bounded time for
 * the loop to finish.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Security;

public sealed class FileLoggerProvider : ILoggerProvider, IDisposable, IAsyncDisposable
{
    private readonly string _dirPath;
    private readonly Func<DateTime> _zamanKaynagi;
    /// <summary>
    /// One logger per category name, reused on later CreateLogger calls and cleared on dispose.
    /// </summary>
    private readonly ConcurrentDictionary<string, FileLogger> _loggers = new();

    /// <summary>
    /// Holds either a text line or, with Metin null, a barrier that FlushAsync waits on; only the
    /// background loop reads it.
    /// </summary>
    private readonly Channel<LogSatiri> _kuyruk;
    private readonly Task _yaziciGorevi;

    private const int KuyrukSiniri = 100_000;
    /// <summary>
    /// Pending lines are flushed after 256 writes or once a second, whichever comes first; the time
    /// check runs only when a line is written, and an empty queue triggers its own flush anyway.
    /// </summary>
    private const int FlushSatirEsigi = 256;
    private static readonly TimeSpan FlushAraligi = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Upper bound both for FlushAsync waiting on its barrier and for DisposeAsync waiting on the
    /// loop.
    /// </summary>
    private static readonly TimeSpan KapanisBeklemeSuresi = TimeSpan.FromSeconds(5);

    private readonly record struct LogSatiri(
        DateTime ZamanUtc,
        string? Metin,
        TaskCompletionSource? Bariyer);

    private StreamWriter? _yazici;
    private DateOnly _yaziciTarihi;
    /// <summary>
    /// Suppresses repeat console error notices until the next successful file write resets it.
    /// </summary>
    private bool _yazimHatasiBildirildi;
    /// <summary>
    /// Set to 1 by the first DisposeAsync call; later calls return at once.
    /// </summary>
    private int _kapandi;
    /// <summary>
    /// Lines written since the last successful flush, reported as lost if an abandoned writer then
    /// fails to close.
    /// </summary>
    private int _tamponSatir;

    public FileLoggerProvider(string dirPath, Func<DateTime>? zamanKaynagi = null)
    {
        _dirPath = dirPath;
        // The clock is injectable; FileLogger stamps entries with it, and the same value picks the
        // file's date.
        _zamanKaynagi = zamanKaynagi ?? (() => DateTime.UtcNow);

        Directory.CreateDirectory(_dirPath);

        _kuyruk = Channel.CreateBounded<LogSatiri>(new BoundedChannelOptions(KuyrukSiniri)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait,
        });

        _yaziciGorevi = Task.Run(YaziciDonguAsync);
        AppDomain.CurrentDomain.ProcessExit += SurecKapanirken;
    }

    public ILogger CreateLogger(string categoryName)
        => _loggers.GetOrAdd(categoryName, name => new FileLogger(name, this));

    internal DateTime Simdi() => _zamanKaynagi();

    internal void WriteLine(DateTime zamanUtc, string line)
    {
        // TryWrite fails when the queue is full or completed; the caller is never blocked, and the
        // line goes to the console instead.
        if (!_kuyruk.Writer.TryWrite(new LogSatiri(zamanUtc, line, null)))
            Kacir(line, null);
    }

    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        // Continuations run asynchronously, so completing the barrier does not run the waiter's
        // code on the writer loop.
        var bariyer = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var satir = new LogSatiri(default, null, bariyer);

        using var sure = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        sure.CancelAfter(KapanisBeklemeSuresi);
        try
        {
            // Unlike WriteLine, a barrier waits for room in a full queue, bounded by the same
            // timeout.
            if (!_kuyruk.Writer.TryWrite(satir))
                await _kuyruk.Writer.WriteAsync(satir, sure.Token).ConfigureAwait(false);

            await bariyer.Task.WaitAsync(sure.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is ChannelClosedException or TimeoutException
                                  or OperationCanceledException)
        {
        }
    }

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _kapandi, 1) == 1)
            return;

        AppDomain.CurrentDomain.ProcessExit -= SurecKapanirken;

        // Completing the writer lets the loop drain what is already queued and then exit; lines
        // written after this go to the console.
        _kuyruk.Writer.TryComplete();
        // If the loop takes longer than five seconds, disposal returns anyway and the loop keeps
        // running on its own.
        try { await _yaziciGorevi.WaitAsync(KapanisBeklemeSuresi).ConfigureAwait(false); }
        catch (TimeoutException) { }

        _loggers.Clear();
    }

    private void SurecKapanirken(object? gonderen, EventArgs e) => Dispose();

    private async Task YaziciDonguAsync()
    {
        ChannelReader<LogSatiri> okuyucu = _kuyruk.Reader;
        var flushZamani = Stopwatch.StartNew();
        int flushsizSatir = 0;

        try
        {
            while (true)
            {
                // Drains everything available before waiting again, so a burst of entries costs
                // one wakeup.
                while (okuyucu.TryRead(out LogSatiri satir))
                {
                    if (satir.Bariyer is not null)
                    {
                        // A barrier forces a flush of everything queued before it, then releases
                        // its FlushAsync waiter.
                        Bosalt(ref flushsizSatir, flushZamani);
                        satir.Bariyer.TrySetResult();
                        continue;
                    }

                    DosyayaYaz(satir);
                    flushsizSatir++;

                    if (flushsizSatir >= FlushSatirEsigi || flushZamani.Elapsed >= FlushAraligi)
                        Bosalt(ref flushsizSatir, flushZamani);
                }

                // Flushes whenever the queue runs empty, so a quiet period never leaves lines only
                // in the buffer.
                Bosalt(ref flushsizSatir, flushZamani);

                // Returns false only once the queue is completed and empty, which ends the loop.
                if (!await okuyucu.WaitToReadAsync().ConfigureAwait(false))
                    break;
            }
        }
        finally
        {
            Bosalt(ref flushsizSatir, flushZamani);
            YaziciyiKapat();
            // Releases any barriers still queued, for example if the loop ended through an
            // exception, so no FlushAsync waits out its timeout.
            while (okuyucu.TryRead(out LogSatiri artakalan))
                artakalan.Bariyer?.TrySetResult();
        }
    }

    private void DosyayaYaz(LogSatiri satir)
    {
        try
        {
            var tarih = DateOnly.FromDateTime(satir.ZamanUtc);
            // Opens a file for the first line and whenever the entry's date differs from the open
            // file's, so a line stamped just after midnight starts the next day's file.
            if (_yazici is null || _yaziciTarihi != tarih)
            {
                YaziciyiKapat();
                _yazici = YeniYazici(tarih);
                _yaziciTarihi = tarih;
            }

            _yazici.WriteLine(satir.Metin);
            _tamponSatir++;
            _yazimHatasiBildirildi = false;
        }
        catch (Exception e)
        {
            // On failure the line goes to the console and the writer is dropped; the next line
            // tries to open the file again.
            Kacir(satir.Metin, e);
            YaziciyiTerkEt();
        }
    }

    private StreamWriter YeniYazici(DateOnly tarih)
    {
        var path = Path.Combine(_dirPath, $"app-{tarih:yyyy-MM-dd}.log");
        // Appends to an existing file and shares read, write and delete access, so other processes
        // can read or remove the log while it is open.
        var akis = new FileStream(path,
            FileMode.Append, FileAccess.Write,
            FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 4096, FileOptions.SequentialScan);
        // UTF-8 without a byte order mark, so appending later does not insert marks mid-file; with
        // AutoFlush off, flushing is left to Bosalt.
        return new StreamWriter(akis, new UTF8Encoding(false), bufferSize: 8192)
        {
            AutoFlush = false,
        };
    }

    private void Bosalt(ref int flushsizSatir, Stopwatch flushZamani)
    {
        // Counters reset even when there is no writer or the flush fails, so the threshold checks
        // restart from zero.
        flushsizSatir = 0;
        flushZamani.Restart();
        if (_yazici is null)
            return;
        try
        {
            _yazici.Flush();
            _tamponSatir = 0;
        }
        catch (Exception e)
        {
            Kacir(null, e);
            YaziciyiTerkEt();
        }
    }

    private void YaziciyiKapat()
    {
        // Clears the field before disposing, so a failing Dispose still leaves the provider ready
        // to open a fresh writer.
        var yazici = _yazici;
        _yazici = null;
        _tamponSatir = 0;
        try { yazici?.Dispose(); }
        catch (Exception e) { Kacir(null, e); }
    }

    /// <summary>
    /// Used after a write or flush failure; unlike YaziciyiKapat, it reports a close failure every
    /// time, with the count of buffered lines that were lost.
    /// </summary>
    private void YaziciyiTerkEt()
    {
        var yarisiz = _tamponSatir;
        var yazici = _yazici;
        _yazici = null;
        _tamponSatir = 0;
        if (yazici is null)
            return;
        try { yazici.Dispose(); }
        catch (Exception e)
        {
            if (yarisiz > 0)
                Bildir($"[FileLoggerProvider] yazici kapatilamadi ({e.Message}); "
                    + $"tamponda bekleyen ~{yarisiz} satir KAYBEDILDI");
            else
                Bildir($"[FileLoggerProvider] yazici kapatilamadi: {e.Message}");
        }
    }

    /// <summary>
    /// Console fallback for lines and errors; the error notice prints once until a later file write
    /// succeeds, and console failures are ignored.
    /// </summary>
    private void Kacir(string? satir, Exception? hata)
    {
        try
        {
            if (satir is not null)
                Console.Out.WriteLine(satir);
            if (hata is not null && !_yazimHatasiBildirildi)
            {
                _yazimHatasiBildirildi = true;
                Console.Out.WriteLine($"[FileLoggerProvider] dosyaya yazilamadi: {hata.Message}");
            }
        }
        catch { }
    }

    private static void Bildir(string mesaj)
    {
        try { Console.Out.WriteLine(mesaj); } catch { }
    }
}

/// <summary>
/// Flushes the provider's queue when the host stops, bounded by the host's token and the provider's
/// own timeout.
/// </summary>
public sealed class FileLoggerFlushService : Microsoft.Extensions.Hosting.IHostedService
{
    private readonly FileLoggerProvider _provider;
    public FileLoggerFlushService(FileLoggerProvider provider) => _provider = provider;

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StopAsync(CancellationToken cancellationToken) => _provider.FlushAsync(cancellationToken);
}

internal sealed class FileLogger : ILogger
{
    private readonly string _categoryName;
    private readonly FileLoggerProvider _provider;

    public FileLogger(string categoryName, FileLoggerProvider provider)
    {
        _categoryName = categoryName;
        _provider = provider;
    }

    public IDisposable BeginScope<TState>(TState state) where TState : notnull
        => NullScope.Instance;

    /// <summary>
    /// Only Information and above are written; scopes are accepted but ignored.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
        Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel))
            return;

        string message = formatter(state, exception);
        var simdi = _provider.Simdi();
        // Millisecond precision from the provider clock, which is UTC unless another clock was
        // supplied.
        var zaman = simdi.ToString("yyyy-MM-dd HH:mm:ss.fff");
        // The level is left-aligned in 11 characters: Information fills it exactly, and Warning
        // gets four trailing spaces. An exception's full text follows on the next line.
        var line = $"{zaman} [{logLevel,-11}] {_categoryName}: {message}";
        _provider.WriteLine(simdi, exception is null ? line : line + Environment.NewLine + exception);
    }

    private sealed class NullScope : IDisposable
    {
        public static readonly NullScope Instance = new();
        public void Dispose() { }
    }
}
