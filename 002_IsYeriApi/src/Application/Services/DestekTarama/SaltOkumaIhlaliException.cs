namespace IsYeriApi.Application.Services.DestekTarama;

/// <summary>Salt-okuma ifade denetimi ihlali (UPDATE/INSERT/EXEC/dosya-ağ fonksiyonu/…) — yürütmeden önce
/// fırlar; çağıran bunu kullanıcı-dostu hataya sarar.</summary>
public sealed class SaltOkumaIhlaliException : Exception
{
    /// <summary>İhlalin ham etiketi ("sözdizimi: …" / INTO / EXEC / UPDATE / dosya/ağ fonksiyonu … /
    /// UNC yolu (ağ paylaşımı)).</summary>
    public string Ifade { get; }

    public SaltOkumaIhlaliException(string ifade) : base(Ileti(ifade)) => Ifade = ifade;

    /// <summary>
    /// The prefix must stay identical to SaltOkumaAyristirici.SozdizimiOneki. Otherwise syntax
    /// errors get the non-read-only message. For example, "sözdizimi: satır 2: …" yields "SQL
    /// ayrıştırılamadı (satır 2: …); koşturulmadı."
    /// </summary>
    private static string Ileti(string ifade)
        => ifade.StartsWith("sözdizimi: ", StringComparison.Ordinal)
            ? "SQL ayrıştırılamadı (" + ifade["sözdizimi: ".Length..] + "); koşturulmadı."
            : "Salt okuma dışı ifade: " + ifade + ". Yalnız SELECT / DECLARE / SET / WITH kullanılabilir.";
}
