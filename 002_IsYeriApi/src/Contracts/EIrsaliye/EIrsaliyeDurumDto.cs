/*
 * Holds one row of the e-İrsaliye list: its identity, own series and sequence, send state, the GIB
 * response, carrier data and audit fields. Properties are init-only, those marked required must be
 * set when the row is built, and a computed mismatch flag is derived from the send flag and both
 * sequences.
 */
namespace IsYeriApi.Contracts.EIrsaliye;

// e-İrsaliye listesinin satır veri taşıyıcısı.

public sealed record EIrsaliyeDurumDto
{
    public required Guid     EirGuid          { get; init; }
    public required string   Seri             { get; init; }
    public required int      Sira             { get; init; }
    public required bool     GonderildiFl     { get; init; }   // sade iki durumdan biri: Gonderildi / Gonderilmedi
    public DateTime?         GonderimTarihi   { get; init; }
    public short?            GonderenKulNo    { get; init; }

    // GIB yanıtı (Gonderildi'da dolu).
    public string? GibSeri            { get; init; }
    /// <summary>
    /// The mismatch check treats a null or zero GibSira as having no GIB sequence: with
    /// GonderildiFl true and Sira 15, GibSira 17 gives SiraUyumsuz true, while GibSira 0 gives
    /// false.
    /// </summary>
    public int?    GibSira            { get; init; }

    public string? Uuid               { get; init; }

    public required bool    Iptal     { get; init; }
    public byte             Tipi      { get; init; }
    public byte             DalrezaGonderilsinFl { get; init; }
    public string?          TasiyiciFirmaKodu { get; init; }
    public string?          Plaka     { get; init; }

    public string?          SoforAdi  { get; init; }

    public string?          MVkn      { get; init; }
    public string?          AsamaNo   { get; init; }

    // Kim/ne zaman fiş yazdı.
    public DateTime          CreateDate   { get; init; }
    public short             CreateUser   { get; init; }
    public DateTime?         LastupDate   { get; init; }
    public short?            LastupUser   { get; init; }

    public string?          CariKod   { get; init; }

    // Gönderilmiş kayıtta GIB sırası dolu ve kendi sıramızdan farklıysa uyumsuzluk vardır.
    public bool SiraUyumsuz => GonderildiFl && GibSira.HasValue && GibSira.Value > 0 && GibSira.Value != Sira;
}
