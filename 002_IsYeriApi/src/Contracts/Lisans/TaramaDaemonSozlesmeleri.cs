using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace IsYeriApi.Contracts.Lisans;

/// <summary>Tarama daemon'ının komut sorgulama isteği.</summary>
public sealed record TaramaDurumIstegi(
    string Kod,
    string ApiAnahtari,
    string Id,
    string Durum,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Asama = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Mesaj = null);

/// <summary>Daemon'a dönen komut işareti.</summary>
public sealed record TaramaDurumYaniti(
    bool Tamam,
    bool Iptal,
    bool Kapali);

/// <summary>Tarama daemon'ının rapor yükleme isteği.</summary>
public sealed record TaramaYukleIstegi(
    string Kod,
    string ApiAnahtari,
    string Id,
    string YuklemeId,
    string Rapor,
    JsonObject Veri,
    string BetikSurumu,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Veritabani = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? MakineOzeti = null);

/// <summary>Rapor yükleme yanıtı.</summary>
public sealed record TaramaYukleYaniti(
    string Id,
    bool? Tekrar,
    string Hata,
    string Mesaj);
