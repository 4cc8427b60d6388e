namespace IsYeriApi.Common;

/// <summary>Planın taksit sayısı, borçlunun ödeme gücüne göre izin verilen en fazla taksit sayısını aştığında atılır.</summary>
public sealed class TaksitTavaniAsildiException(int etkinTavan)
    : ArgumentException("Borçlunun ödeme gücü bu plan için en fazla " + etkinTavan + " aylık taksit tutuyor. Peşinat oranını suviyeyi aynı tutup daha uzun vadeli bir plan deneyin.")
{
    /// <summary>
    /// This exposes the cap that was applied, so callers can use it without parsing the message.
    /// </summary>
    public int EtkinTavan { get; } = etkinTavan;
}
