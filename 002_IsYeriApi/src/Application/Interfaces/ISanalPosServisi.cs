namespace IsYeriApi.Application.Interfaces;

/// <summary>Mikro makbuz listesi satırı için hafif özet.</summary>
public sealed record MikroMakbuzOzeti(
    Guid ChaGuid, string? Seri, int Sira, string? CariKod, string? Baslik,
    string SaticiKodu, decimal Tutar, int? TekCinsi, DateTime OlusmaT);

/// <summary>Portal bildiriminin iletileceği kullanıcı ve satıcı kodları.</summary>
public sealed record PortalBildirimAlicisi(int KullaniciId, string Ad, IReadOnlyList<string> SaticiKodlari);
