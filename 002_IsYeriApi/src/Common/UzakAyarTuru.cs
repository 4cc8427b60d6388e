namespace IsYeriApi.Common;

/// <summary>Uzaktan gönderilebilen bir ayarın değer tipi.</summary>
public enum UzakAyarTuru
{
    Mantik,
    Tamsayi,
    Metin,
    MetinDizisi,
    TamsayiDizisi,
    MetinSozlugu,
    MetinDizisiSozlugu,
}
