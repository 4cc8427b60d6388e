/*
 * Carries a direct (non-3D) card charge request: the POS setting to use, account and sales codes,
 * the amount and raw card data, with data annotations bounding each field. ToString is overridden
 * so that logging the record never prints the full card number, expiry or CVV2.
 */
using System.ComponentModel.DataAnnotations;

namespace IsYeriApi.Contracts.Pos
{
    /// <summary>
    /// Teyitli (3D'siz) cekim istegi.
    ///
    /// Tutar/KartSahibi/Pan/Expiry/Cvv2 kart bilgisidir; ToString ciktisinda Pan'in
    /// yalniz son 4 hanesi gorunur, Expiry ve Cvv2 maskelenir.
    /// </summary>
    public record Non3dCekimIstekDto
    {
        [Required]
        public int BankaPosAyarId { get; init; }

        public string CariKod { get; init; } = string.Empty;
        public string CariUnvan { get; init; } = string.Empty;
        public string PlasiyerKod { get; init; } = string.Empty;
        public string SrmrkKodu { get; init; } = string.Empty;

        /// <summary>
        /// The amount must lie between 0.01 and 999999999. The decimal bounds are given as strings
        /// because attribute arguments cannot be decimal literals.
        /// </summary>
        [Required, Range(typeof(decimal), "0.01", "999999999")]
        public decimal Tutar { get; init; }

        [StringLength(100)]
        public string KartSahibi { get; init; } = string.Empty;

        /// <summary>
        /// The regex and length checks treat an empty string as valid, so the empty default is not
        /// rejected here.
        /// </summary>
        [StringLength(19), RegularExpression(@"^\d{13,19}$", ErrorMessage = "Pan 13-19 haneli rakam olmali.")]
        public string Pan { get; init; } = string.Empty;

        [StringLength(4), RegularExpression(@"^\d{4}$", ErrorMessage = "Expiry 4 haneli rakam olmali (AAYY).")]
        public string Expiry { get; init; } = string.Empty;

        [StringLength(4), RegularExpression(@"^\d{3,4}$", ErrorMessage = "Cvv2 3-4 haneli rakam olmali.")]
        public string Cvv2 { get; init; } = string.Empty;

        /// <summary>
        /// Replaces the record's default ToString, which would print every property. For example,
        /// Pan 4111111111111111 prints as ***1111, while an empty Pan or one shorter than four
        /// characters prints &lt;yok&gt;.
        /// </summary>
        public override string ToString() =>
            $"Non3dCekimIstekDto {{ BankaPosAyarId = {BankaPosAyarId}, CariKod = {CariKod}, " +
            $"CariUnvan = {CariUnvan}, PlasiyerKod = {PlasiyerKod}, SrmrkKodu = {SrmrkKodu}, " +
            $"Tutar = {Tutar}, KartSahibi = {KartSahibi}, " +
            $"Pan = {(string.IsNullOrEmpty(Pan) || Pan.Length < 4 ? "<yok>" : "***" + Pan[^4..])}, Expiry = ***, Cvv2 = *** }}";
    }
}
