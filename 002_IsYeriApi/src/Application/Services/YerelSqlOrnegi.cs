namespace IsYeriApi.Application.Services;

/// <summary>Bu bilgisayarda kurulu bir Microsoft SQL Server örneği ve hizmetinin durumu.</summary>
public sealed record YerelSqlOrnegi(string Ad, string Kimlik, string Surum,
    SqlServisDurumu Durum)
{
    /// <summary><c>Ad</c> içindeki sunucu bölümü (örn. <c>MAIN</c> —
    /// <c>MAIN\SQLEXPRESS</c>’ten gelir).</summary>
    public string Sunucu => SqlOrnekKesfi.SunucuAdi(Ad);

    /// <summary><c>Ad</c> içindeki Windows hizmet bölümü
    /// (örn. <c>SQLEXPRESS</c> → <c>MSSQL$SQLEXPRESS</c>).</summary>
    public string ServisAdi => SqlOrnekKesfi.ServisAdi(Ad);
}
