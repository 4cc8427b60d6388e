namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Kuveyt Türk iptal/iade işlem tipi; adı SOAP işlem adı olarak gönderilir.
/// </summary>
public enum KuveytTurkIslemTipi
{
    SaleReversal,
    Drawback,
    PartialDrawback,
    Cancel
}
