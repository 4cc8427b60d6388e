/*
 * Request and response records for fetching a remote setting and reporting its status back; both
 * requests carry the same Kod, ApiAnahtari and Surum fields.
 */
namespace IsYeriApi.Contracts.Lisans;

public sealed record UzakAyarEmirIstegi(string Kod, string ApiAnahtari, string Surum);

public sealed record UzakAyarEmirYaniti(bool Guncel, bool Yok, string Ayar, string Surum, string Imza, string Zaman);

public sealed record UzakAyarDurumIstegi(
    string Kod,
    string ApiAnahtari,
    string Surum,
    string Durum,
    string Ayrinti);

public sealed record UzakAyarDurumYaniti(bool Tamam);
