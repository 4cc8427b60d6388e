namespace IsYeriApi.Application.Interfaces;

// Makbuz yazımlarının sonuçları; sayısal değerler betiklerin döndürdüğü sonuc kodlarıdır
// (0 = kayıt yok).

public enum MakbuzDuzeltSonuc
{
    /// <summary>
    /// Numbers match script result codes; renumbering breaks the mapping.
    /// </summary>
    KalemYok = 0,
    NakitKalem = 1,
    MikrodaYok = 2,
    Kilitli = 3,
    Guncellendi = 4,
    YevmiyeDengesiz = 5,
    ErisimYok = 6,
    Kapatilmis = 7,
    TeslimEdilmis = 8
}

public enum MakbuzKalemEkleSonuc
{
    /// <summary>
    /// Same codes as MakbuzDuzeltSonuc, with Eklendi at 4.
    /// </summary>
    MakbuzYok = 0,
    NakitMakbuz = 1,
    MikrodaYok = 2,
    Kilitli = 3,
    Eklendi = 4,
    YevmiyeDengesiz = 5,
    ErisimYok = 6,
    Kapatilmis = 7,
    TeslimEdilmis = 8
}

public enum MakbuzKalemSilSonuc
{
    /// <summary>
    /// Codes 9 to 11 exist only for line deletion.
    /// </summary>
    KalemYok = 0,
    NakitKalem = 1,
    MikrodaYok = 2,
    Kilitli = 3,
    Silindi = 4,
    YevmiyeDengesiz = 5,
    ErisimYok = 6,
    Kapatilmis = 7,
    TeslimEdilmis = 8,
    SonKalem = 9,
    AnahtarYok = 10,
    PortfoyBelirsiz = 11
}

public enum MakbuzIptalSonuc
{
    /// <summary>
    /// Numbering differs from the other enums, for example Kilitli is 2 here.
    /// </summary>
    MakbuzYok = 0,
    Silindi = 1,
    Kilitli = 2,
    ListedenKaldirildi = 3,
    AnahtarYok = 4,
    TeslimEdilmis = 5,
    ErisimYok = 6,
    Kapatilmis = 7,
    PortfoyBelirsiz = 8
}

/// <summary>
/// Teslim işareti: nakit makbuz işaretlenmez.
/// </summary>
public enum MakbuzTeslimSonuc
{
    /// <summary>
    /// Implicit values from 0.
    /// </summary>
    MakbuzYok,
    NakitMakbuz,
    Isaretlendi
}
