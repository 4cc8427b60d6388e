/*
 * Carries a card payment start request with an instalment count and a flag that chooses the 3D
 * flow. Its data annotations validate it the same way as the direct-charge request. ToString masks
 * the card data so the record can be logged.
 */
using System.ComponentModel.DataAnnotations;

namespace IsYeriApi.Contracts.Pos
{
    /// <summary>
    /// Uretim 3D odeme baslatma istegi.
    /// </summary>
    public record OdemeBaslatIstekDto
    {
        [Required]
        public int BankaPosAyarId { get; init; }

        public string CariKod { get; init; } = string.Empty;
        public string CariUnvan { get; init; } = string.Empty;
        public string PlasiyerKod { get; init; } = string.Empty;
        public string SrmrkKodu { get; init; } = string.Empty;

        [Required, Range(typeof(decimal), "0.01", "999999999")]
        public decimal Tutar { get; init; }

        /// <summary>
        /// The instalment count accepts 0 through 36 and defaults to 1 when the caller omits it.
        /// </summary>
        [Range(0, 36)]
        public int Taksit { get; init; } = 1;

        [StringLength(100)]
        public string KartSahibi { get; init; } = string.Empty;

        /// <summary>
        /// As in the direct-charge request, an empty Pan, Expiry or Cvv2 passes these attributes
        /// because the regex and length checks treat empty strings as valid.
        /// </summary>
        [StringLength(19), RegularExpression(@"^\d{13,19}$", ErrorMessage = "Pan 13-19 haneli rakam olmali.")]
        public string Pan { get; init; } = string.Empty;

        [StringLength(4), RegularExpression(@"^\d{4}$", ErrorMessage = "Expiry 4 haneli rakam olmali (AAYY).")]
        public string Expiry { get; init; } = string.Empty;

        [StringLength(4), RegularExpression(@"^\d{3,4}$", ErrorMessage = "Cvv2 3-4 haneli rakam olmali.")]
        public string Cvv2 { get; init; } = string.Empty;

        /// <summary>
        /// 3D (Pro) akis secimi — varsayilan true.
        /// </summary>
        public bool Uc3dKullan { get; init; } = true;

        /// <summary>
        /// Unlike Non3dCekimIstekDto, a non-empty Pan shorter than four characters prints as
        /// ******* rather than &lt;yok&gt;. Expiry and Cvv2 print *** whatever their value.
        /// </summary>
        public override string ToString() =>
            $"OdemeBaslatIstekDto {{ BankaPosAyarId = {BankaPosAyarId}, CariKod = {CariKod}, " +
            $"CariUnvan = {CariUnvan}, PlasiyerKod = {PlasiyerKod}, SrmrkKodu = {SrmrkKodu}, " +
            $"Tutar = {Tutar}, Taksit = {Taksit}, KartSahibi = {KartSahibi}, " +
            $"Pan = {(string.IsNullOrEmpty(Pan) ? "<yok>" : "***" + (Pan.Length >= 4 ? Pan[^4..] : "****"))}, " +
            $"Expiry = ***, Cvv2 = *** }}";
    }
}
