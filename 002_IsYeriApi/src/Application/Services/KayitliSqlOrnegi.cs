namespace IsYeriApi.Application.Services;

/// <summary>Bu makinede kurulu bir SQL örneği.</summary>
public sealed record KayitliSqlOrnegi(string Ad, string Kimlik, string Surum);
