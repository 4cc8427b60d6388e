using System.ComponentModel.DataAnnotations;

namespace IsYeriApi.Contracts.Pos;

/// <summary>
/// Admine (store yöneticisi) açılabilen banka POS konfigürasyon ayrıntılı payload'ı.
/// Not: Hassas alanlar (StoreKey, ApiPassword) bilerek DÖNÜLMÜYOR — server-only.
/// </summary>
public record BankaPosDto
{
    /// <summary>
    /// StoreKey and ApiPassword have no property here, so serialising this record can never send
    /// them to the client.
    /// </summary>
    public int Id { get; init; }

    /// <summary>"YKB", "ZIRAAT", "PAYTR" — kullanıcı tarafından serbest girilebilir.</summary>
    public string BankaKodu { get; init; } = string.Empty;

    /// <summary>Kullanıcı tarafından düzenlenebilir görünen ad (ör. "Ziraat Bankası").</summary>
    public string BankaAdi { get; init; } = string.Empty;

    /// <summary>"INTEGRATOR" / "XML_API" / "NONE".</summary>
    public string Altyapi { get; init; } = string.Empty;

    /// <summary>
    /// Without an explicit value this is false, unlike BankaPosUpsertDto where a new record
    /// defaults to active.
    /// </summary>
    public bool Aktif { get; init; }

    /// <summary>1 = Test ortamı (banka sanal kart), 0 = Gerçek ödeme.</summary>
    public bool TestModu { get; init; }

    /// <summary>Bu banka+altyapı kombinasyonu için müsaade edilen azami taksit.</summary>
    public int MaxTaksit { get; init; } = 12;

    /// <summary>Logo URL'si (ör. /resimler/logos/ziraatbankasi.png).</summary>
    public string? LogoUrl { get; init; }

    /// <summary>Tek Çekim barı default seçili mi? (true) yoksa taksit barı default mu (false).</summary>
    public bool TekCekimVarsayilan { get; init; }

    /// <summary>Banka'ya özel taksit notu.</summary>
    public string? TaksitNotu { get; init; }
}

/// <summary>
/// Superadmin'in bir bankanın metadata'sını (BankaAdi, Altyapi, GatewayUrl, Aktif) ve
/// store-bazlı test credential'larını (ClientId/StoreKey/ApiUser/ApiPassword/TestModu)
/// aynı anda güncellemesi için tip.
/// </summary>
public record BankaPosUpsertDto
{
    /// <summary>Mevcut kayıt için dolu; yeni oluşturma için null.</summary>
    public int? Id { get; init; }

    /// <summary>
    /// Required rejects null and, by default, an empty or whitespace-only string, so the
    /// string.Empty default fails validation unless the client sends a value.
    /// </summary>
    [Required]
    public string BankaKodu { get; init; } = string.Empty;

    /// <summary>
    /// Same rule as BankaKodu: an omitted or blank name fails model validation before it reaches
    /// the handler.
    /// </summary>
    [Required]
    public string BankaAdi { get; init; } = string.Empty;

    /// <summary>"INTEGRATOR" / "XML_API" / "NONE".</summary>
    [Required]
    public string Altyapi { get; init; } = string.Empty;

    /// <summary>Integrator altyapı için istemci kimliği.</summary>
    public string? ClientId { get; init; } = string.Empty;

    /// <summary>Integrator altyapı için mağaza anahtarı. Sadece server tarafında saklanır.</summary>
    public string? StoreKey { get; init; } = string.Empty;

    /// <summary>XML API altyapı için kullanıcı adı.</summary>
    public string? ApiUser { get; init; } = string.Empty;

    /// <summary>XML API altyapı için kullanıcı şifresi. Sadece server tarafında saklanır.</summary>
    public string? ApiPassword { get; init; } = string.Empty;

    /// <summary>POS HTTP endpoint URL'i.</summary>
    public string? GatewayUrl { get; init; } = string.Empty;

    /// <summary>Test=1, Production=0.</summary>
    public bool TestModu { get; init; } = false;

    /// <summary>Bu banka+altyapı kombinasyonu için max taksit.</summary>
    public int MaxTaksit { get; init; } = 12;

    /// <summary>Banka kullanıma açık/kapalı.</summary>
    public bool Aktif { get; init; } = true;

    /// <summary>Hassas alanlar (StoreKey, ApiPassword) maskelenerek yazdırılır.</summary>
    public override string ToString() =>
        $"BankaPosUpsertDto {{ Id = {Id?.ToString() ?? "<null>"}, BankaKodu = {BankaKodu}, BankaAdi = {BankaAdi}, Altyapi = {Altyapi}, ClientId = {ClientId}, StoreKey = ***, ApiUser = {ApiUser}, ApiPassword = ***, GatewayUrl = {GatewayUrl}, TestModu = {TestModu}, MaxTaksit = {MaxTaksit}, Aktif = {Aktif} }}";
}
