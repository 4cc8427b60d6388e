using IsYeriApi.Application.Interfaces;
using Microsoft.Win32;

namespace IsYeriApi.Infrastructure.Sistem;

/// <summary>
/// Windows servisinin kaydını kayıt defterinden okur (HKLM\SYSTEM\CurrentControlSet\Services\&lt;ad&gt;).
/// Windows dışında hiçbir servis kayıtlı değildir.
/// </summary>
public sealed class WindowsServisKaydi : IServisKaydi
{
    public ServisKaydiBilgisi Oku(string servisAdi)
    {
        if (!OperatingSystem.IsWindows())
            return new ServisKaydiBilgisi(false, "");
        using var anahtar = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + servisAdi, writable: false);
        return anahtar is null
            ? new ServisKaydiBilgisi(false, "")
            : new ServisKaydiBilgisi(true, anahtar.GetValue("ImagePath") as string ?? "");
    }
}
