namespace IsYeriApi.Contracts.Fatura;

/// <summary>Belgeye bağlı sipariş: "SERI-SIRA" numarası ve tarihi.</summary>
public record SiparisRefDto
{
    public string SiparisNo { get; init; } = "";
    public DateTime? SiparisTarihi { get; init; }
}
