namespace IsYeriApi.Application.Options;

/// <summary>Hesap bakiyesinin işareti: varlıkta borç − alacak, borç ve alacak hesaplarında tersi.</summary>
public enum PatronBakiyeYonu
{
    Varlik,
    Borc,
    Alacak,
}
