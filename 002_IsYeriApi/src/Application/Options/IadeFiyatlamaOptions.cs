namespace IsYeriApi.Application.Options;

/// İade fiyatlaması aracının yapılandırması.
public sealed class IadeFiyatlamaOptions
{
    public const string SectionName = "IadeFiyatlama";

    /// null = modüller açık; aksi halde kapalı olan modülün ayarı.
    public static string? ModulKapaliNedeni(ModulOptions moduller)
    {
        // Fiyatlama is checked first, so when both modules are off the reason names Fiyatlama.
        if (!moduller.Fiyatlama) return "Moduller:Fiyatlama=false";
        return moduller.Irsaliye ? null : "Moduller:Irsaliye=false";
    }

    public bool Aktif { get; init; } = true;

    /// Kaç dakikada bir taranır (varsayılan 15 dk).
    public int KosuAraligiDakika { get; init; } = 15;

    /// <summary>
    /// Defaults to 0 when not set.
    /// </summary>
    public int BeklemePayiDakika { get; init; }

    /// İlk çalıştırmada geriye kaç gün bakılır.
    public int PencereGun { get; init; } = 30;

    /// Bir koşuda en fazla kaç iade belgesi işlenir.
    public int KosuBasiMaksBelge { get; init; } = 50;
}
