namespace IsYeriApi.Common;

/// <summary>
/// Stoksuz (masraf/hizmet) faturanın beyaz kağıdı basılmaz; uç 422 döner.
/// </summary>
public class StoksuzKagitPdfYokException : Exception
{
    public StoksuzKagitPdfYokException()
        : base("Masraf/hizmet faturasının beyaz kağıdı yok; fatura kalemleri detay ekranında görülür.")
    {
    }
}
