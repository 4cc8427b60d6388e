namespace IsYeriApi.Common;

/// <summary>Gönderim planı faturanın şu an gönderilmesine izin vermiyor; mesaj plan gerekçesidir.</summary>
public sealed class FaturaGonderilemezException : Exception
{
    public FaturaGonderilemezException(FaturaGonderimKarari karar)
        : base(karar.Gerekce ?? "Fatura gönderilemez.")
    {
        Karar = karar;
    }

    public FaturaGonderimKarari Karar { get; }
}
