namespace IsYeriApi.Application.Interfaces;

/// <summary>Kuveytturk Sanal POS iptal/iade istegi.</summary>
public record KuveytTurkIptalIadeIstek(
    KuveytTurkKimlik Kimlik,
    KuveytTurkIslemTipi Tip,
    string OrderId,
    string BankaOrderId,
    decimal Tutar,
    string Rrn,
    string Stan,
    string ProvisionNumber,
    string MaskeliKart);
