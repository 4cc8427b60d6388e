namespace IsYeriApi.Contracts.Fatura;

/// <summary>Faturalanmayı bekleyen irsaliyelerin kovası: satış ya da iade.</summary>
public enum BekleyenIrsaliyeTuru
{
    Satis,
    Iade,
}
