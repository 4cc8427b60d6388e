/*
 * Records one transaction measurement, separating a failed measurement from a valid one that found
 * no transaction.
 */
namespace IsYeriApi.Common
{
    public sealed record AcikTransactionOlcumu(
        bool Gecerli,
        int? Spid = null,
        long? TransactionId = null,
        int AcikSn = 0,
        int BostaSn = 0,
        string? Program = null,
        string? Veritabani = null)
    {
        public static AcikTransactionOlcumu Yok { get; } = new(true);
        public static AcikTransactionOlcumu Olculemedi { get; } = new(false);
        /// <summary>
        /// Olculemedi and Yok both yield false.
        /// </summary>
        public bool AcikVar => Gecerli && TransactionId is not null;
    }
}
