namespace IsYeriApi.Common;

/// <summary>Gönderilmiş ama GİB numarası henüz ERP'ye bağlanmamış fatura.</summary>
public sealed record FaturaBaglamaBekleyen(string Seri, int Sira, DateTime Tarih, int? SubeNo);
