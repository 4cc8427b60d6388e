namespace IsYeriApi.Contracts.Teklif;

/// <summary>
/// Teklif satır detayı (push ve pull ortak).
///
/// <para>Idempotency key: <c>(TeklifUid, SatirNo)</c>.</para>
/// </summary>
public record TeklifSatirDto
{
    /// <summary>
    /// Together with the quotation's TeklifUid this forms the idempotency key, so a line number
    /// must stay unique within one quotation across push and pull.
    /// </summary>
    public        int      SatirNo { get; init; }                           // SATIRNO
    public        string?  StokKodu { get; init; }                          // STOK_KODU
    public        string?  StokIsim { get; init; }                          // STHAR_ACIKLAMA (PRG INFO_0)
    public        decimal  Miktar           { get; init; }                  // STHAR_GCMIK (PRG INFO_2'den)
    public        string?  BirimAdi         { get; init; }                  // STHAR_BRMADI (PRG INFO_6)
    public        decimal  BirimFiyat       { get; init; }                  // PRICE (PRG INFO_3)
    public        decimal  Tutar            { get; init; }                  // STHAR_BF (PRG INFO_17)
    public        decimal  IskontoTutar     { get; init; }                  // STHAR_TUTAR
    public        decimal  Iskonto1Oran     { get; init; }                  // STHAR_ISKP_1 (PRG INFO_7)
    public        decimal  Iskonto2Oran     { get; init; }                  // STHAR_ISKP_2 (PRG INFO_15)
    public        decimal  Iskonto3Oran     { get; init; }                  // STHAR_ISKP_3 (PRG INFO_19)
    public        decimal  Iskonto4Oran     { get; init; }                  // STHAR_ISKP_4 (PRG INFO_20)
    /// <summary>
    /// Computed on the VAT-free net row total; for example a 1000 net row at KdvOrani 20 gives
    /// (1000 × 20) / 100 = 200.
    /// </summary>
    public        decimal  KdvTutar         { get; init; }                  // STHAR_KDV (PRG: (ROWTOTAL × KDVORAN)/100 — STHAR_BF KDV'siz net)
    /// <summary>
    /// Held as a percentage, so 20 means 20 percent, not 0.20.
    /// </summary>
    public        decimal  KdvOrani         { get; init; }                  // STHAR_KDVORAN (PRG INFO_4)
    public        decimal  SatirToplam      { get; init; }                  // = STHAR_NF
    public        string?  Aciklama         { get; init; }                  // STHAR_ACIKLAMA2 (PRG INFO_21)
    public        bool     Kapali           { get; init; }
    public        bool     ManuelKapatildi  { get; init; }
    public        bool     Onayli           { get; init; }
    public        decimal  TeslimMiktar     { get; init; }
    /// <summary>
    /// Line-level identifier carried separately from SatirNo, which remains the key half used for
    /// idempotency.
    /// </summary>
    public        string?  Uid              { get; init; }                  // STOK_UYUMLANDIRMA90 (PRG INFO_11)
}
