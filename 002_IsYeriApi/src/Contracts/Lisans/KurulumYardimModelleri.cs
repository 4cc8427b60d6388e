using System.Collections.Generic;

namespace IsYeriApi.Contracts.Lisans;

/// <summary>
/// HataNo is nullable, so a request may carry only HataMetni.
/// </summary>
public sealed record KurulumYardimIstegi(
    string Kod,
    string ApiAnahtari,
    int? HataNo,
    string HataMetni,
    bool WindowsKimligi,
    bool OrnekAdiVerildi);

/// <summary>Kurulumda ekranda okunacak ana adimlar (mesaj ve adim listesi).</summary>
public sealed record KurulumYardimYaniti(string Ozet, IReadOnlyList<string> Adimlar);
