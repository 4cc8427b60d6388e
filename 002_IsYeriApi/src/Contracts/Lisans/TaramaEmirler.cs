/*
 * Three immutable records: a request of three strings, and a reply whose TaramaEmri may be null.
 */
namespace IsYeriApi.Contracts.Lisans;

public sealed record TaramaEmirIstegi(string Kod, string ApiAnahtari, string Surum);

public sealed record TaramaEmri(string Id, bool Mikro, string Olusturma, int Deneme);

public sealed record TaramaEmirYaniti(TaramaEmri? Tarama, string Zaman);
