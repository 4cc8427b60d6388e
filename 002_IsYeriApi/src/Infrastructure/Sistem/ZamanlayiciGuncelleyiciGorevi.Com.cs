namespace IsYeriApi.Infrastructure.Sistem;

public sealed partial class ZamanlayiciGuncelleyiciGorevi
{
    /// <summary>
    /// Görev Zamanlayıcı'ya (Schedule.Service) bağlanıp görevi kök klasörde açar. Görev yoksa ya da
    /// makine Windows değilse null; bu durumda <paramref name="servis"/> da null olabilir.
    /// </summary>
    private dynamic? GoreviAc(out dynamic? servis)
    {
        servis = null;
        if (!OperatingSystem.IsWindows())
            return null;
        var tur = Type.GetTypeFromProgID("Schedule.Service");
        if (tur is null)
            return null;
        servis = Activator.CreateInstance(tur)!;
        servis.Connect();
        dynamic? klasor = null;
        try
        {
            klasor = servis.GetFolder("\\");
            return klasor.GetTask(gorevAdi);
        }
        catch (System.Runtime.InteropServices.COMException ex) when (ex.HResult is HrDosyaYok or HrYolYok)
        {
            return null;
        }
        finally
        {
            Birak(klasor);
        }
    }
}
