/*
 * Immutable positional records carry repository read results; the POS settings row holds the store
 * key and API password as encrypted bytes, each with its own nonce and tag arrays.
 */
namespace IsYeriApi.Infrastructure.Repositories;

// Birden fazla repository sınıfı tarafından ortak kullanılan read-projection kayıt tipleri.

public sealed record BankaPosAyarRow(
    int Id, string BankaKodu, string BankaAdi, string Altyapi, string ClientId,
    byte[] StoreKeyEncrypted, byte[] StoreKeyNonce, byte[] StoreKeyTag,
    string ApiUser, byte[] ApiPasswordEncrypted, byte[] ApiPasswordNonce, byte[] ApiPasswordTag,
    string GatewayUrl, bool TestModu, int MaxTaksit, bool Aktif);

/// <summary>
/// The payment row points to a POS settings row only through the integer BankaPosAyarId, and holds
/// the card only as last four digits, BIN and type.
/// </summary>
public sealed record OdemeHazirlikRow(
    string OrderId, string Kaynak, int BankaPosAyarId, string CariKod, string CariUnvan,
    string PlasiyerKod, int KullaniciId, bool MotoMu,
    decimal Tutar, string ParaBirimi, int Taksit,
    string Durum, string KartSon4, string KartBin, string KartTipi,
    string IadeKaynakOrderId, string IstekIp);
