namespace IsYeriApi.Common;

/// <summary>Firma kaşesinin türü: hangi belgede hangi kaşe görselinin basılacağı.</summary>
public enum KaseTuru
{
    /// <summary>İmzalı kaşe — tahsilat/tediye makbuzu.</summary>
    Imzali,
    /// <summary>İmzasız kaşe — cari mutabakat mektubu.</summary>
    Imzasiz,
    /// <summary>Yalnız imza — e-Fatura (e-Arşiv) / e-İrsaliye.</summary>
    Imza,
}
