namespace IsYeriApi.Common;

/// <summary>Senkronlanan etiket tipi: e-Fatura ya da e-İrsaliye.</summary>
public enum AliasTipi
{
    EFatura,
    EIrsaliye,
}
