/*
 * Reads the state of a named scheduled task and starts it through late-bound COM objects held as
 * dynamic. GoreviAc returns the task and, through its out parameter, the service object, or null
 * when the task is not registered. Oku turns the raw state, last and next run times and last
 * result into a GuncelleyiciGorevBilgisi, and reports Bilinmiyor on any failure. Baslat runs the
 * task and turns failures into InvalidOperationException. Both methods release every COM object
 * they get in finally.
 */
using IsYeriApi.Application.Interfaces;

namespace IsYeriApi.Infrastructure.Sistem;

public sealed partial class ZamanlayiciGuncelleyiciGorevi : IGuncelleyiciGorevi
{
    public const string GorevAdi = "Caltavex API Guncelleme";

    private const int HrDosyaYok = unchecked((int)0x80070002);
    private const int HrYolYok = unchecked((int)0x80070003);
    private const int Devre = 1;
    private const int Kuyrukta = 2;
    private const int Hazir = 3;
    private const int Calisiyor = 4;

    private readonly string gorevAdi;

    public ZamanlayiciGuncelleyiciGorevi() : this(GorevAdi)
    {
    }

    /// <summary>
    /// The public constructor passes GorevAdi here; this overload allows a different task name.
    /// </summary>
    internal ZamanlayiciGuncelleyiciGorevi(string gorevAdi)
    {
        this.gorevAdi = gorevAdi;
    }

    public GuncelleyiciGorevBilgisi Oku()
    {
        dynamic? servis = null;
        dynamic? gorev = null;
        try
        {
            gorev = GoreviAc(out servis);
            if (gorev is null)
            {
                return new GuncelleyiciGorevBilgisi(GuncelleyiciGorevDurumu.Yok, null, null, null);
            }

            // Raw states map as follows: 2 (queued) and 4 (running) both become Calisiyor, and any
            // value outside 1 to 4 becomes Bilinmiyor.
            int ham = gorev.State;
            var durum = ham switch
            {
                Devre => GuncelleyiciGorevDurumu.Kapali,
                Hazir => GuncelleyiciGorevDurumu.Hazir,
                Kuyrukta or Calisiyor => GuncelleyiciGorevDurumu.Calisiyor,
                _ => GuncelleyiciGorevDurumu.Bilinmiyor,
            };

            return new GuncelleyiciGorevBilgisi(
                durum,
                Zaman(gorev.LastRunTime),
                SonucKodu((int)gorev.LastTaskResult, durum),
                Zaman(gorev.NextRunTime));
        }
        catch (Exception)
        {
            return new GuncelleyiciGorevBilgisi(GuncelleyiciGorevDurumu.Bilinmiyor, null, null, null);
        }
        finally
        {
            Birak(gorev);
            Birak(servis);
        }
    }

    public void Baslat()
    {
        dynamic? servis = null;
        dynamic? gorev = null;
        try
        {
            gorev = GoreviAc(out servis)
                   ?? throw new InvalidOperationException("Güncelleyici görevi bu makinede kayıtlı değil.");

            // Run returns a COM object for the started instance, which is released at once because
            // nothing else uses it.
            dynamic sonuc = gorev.Run(null);
            Birak(sonuc);
        }
        catch (InvalidOperationException)
        {
            // Rethrown unchanged so the "not registered" message reaches the caller without being
            // wrapped a second time.
            throw;
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new InvalidOperationException("Güncelleyici görevi başlatılamadı: API bu görevi başlatma yetkisine sahip değil. " + exception.Message, exception);
        }
        catch (System.Runtime.InteropServices.COMException exception)
        {
            throw new InvalidOperationException($"Güncelleyici görevi başlatılamadı (0x{exception.HResult:X8}): {exception.Message.Trim()}", exception);
        }
        finally
        {
            Birak(gorev);
            Birak(servis);
        }
    }

    internal static DateTimeOffset? Zaman(object? ham)
    {
        // A non-DateTime value, or a year before 2000, yields null and is treated as "no time".
        if (ham is not DateTime zaman || zaman.Year < 2000)
        {
            return null;
        }

        // The kind is forced to Local, so the offset comes from the machine's time zone.
        return new DateTimeOffset(DateTime.SpecifyKind(zaman, DateTimeKind.Local));
    }

    internal static int? SonucKodu(int ham, GuncelleyiciGorevDurumu durum)
    {
        // Either code counts as pending. A pending code, or a task still running, reports no
        // result.
        var beklemede = ham == 0x41301 || ham == 0x41303;
        if (beklemede || durum == GuncelleyiciGorevDurumu.Calisiyor)
        {
            return null;
        }

        return ham;
    }

    private static void Birak(object? com)
    {
        if (com is not null && System.Runtime.InteropServices.Marshal.IsComObject(com))
        {
            try
            {
                // Errors during release are swallowed so that cleanup in finally cannot replace
                // the method's own result or exception.
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(com);
            }
            catch (Exception)
            {
            }
        }
    }
}
