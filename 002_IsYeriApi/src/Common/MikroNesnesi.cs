namespace IsYeriApi.Common;

/// <summary>Bir Mikro üzerinden okunan/yazılan veritabanı nesnesi (tablo ya da görünüm).</summary>
public sealed record MikroNesnesi(string Ad, string[] Moduller);
