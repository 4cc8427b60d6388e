/*
 * Describes a filter over current accounts for chart queries and the raw monthly and
 * per-transaction results returned for it. The scope record filters by group codes, or else by
 * code prefixes minus excluded groups, and builds a normalized signature. The other records carry
 * an opening balance, debit and credit totals, and rows.
 */
namespace IsYeriApi.Application.Interfaces
{
    public sealed record PatronGrafikCariKapsami(
        IReadOnlyList<string> Gruplar,
        IReadOnlyList<string> Onekler,
        IReadOnlyList<string> HaricGruplar)
    {
        public static PatronGrafikCariKapsami Grup(IReadOnlyList<string> gruplar) =>
            new(gruplar, Array.Empty<string>(), Array.Empty<string>());

        public static PatronGrafikCariKapsami Onek(IReadOnlyList<string> onekler, IReadOnlyList<string> haric) =>
            new(Array.Empty<string>(), onekler, haric);

        /// <summary>
        /// Prefix mode needs an empty group list, matching the precedence in Icerir.
        /// </summary>
        public bool OnekKipi => Gruplar.Count == 0 && Onekler.Count > 0;
        public bool Bos => Gruplar.Count == 0 && Onekler.Count == 0;

        /// <summary>
        /// A non-empty group list always wins. Otherwise a code matches a non-blank prefix unless
        /// its group is excluded, ignoring case and padding. With prefix "120" and exclusion "X",
        /// code "120.01" in group "x" gives false. An empty scope matches nothing.
        /// </summary>
        public bool Icerir(string cariKod, string grupKod)
        {
            var grup = (grupKod ?? "").Trim();
            if (Gruplar.Count > 0)
                return Gruplar.Any(g => string.Equals(g.Trim(), grup, StringComparison.OrdinalIgnoreCase));
            var kod = (cariKod ?? "").Trim();
            var eslesir = Onekler.Any(o => o.Trim().Length > 0
                                           && kod.StartsWith(o.Trim(), StringComparison.OrdinalIgnoreCase));
            return eslesir && !HaricGruplar.Any(g => string.Equals(g.Trim(), grup, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Equivalent scopes share a signature: groups ["b", "A "] and ["a", "B"] both give
        /// "g=A,B".
        /// </summary>
        public string Imza => OnekKipi
            ? "o=" + Birlestir(Onekler) + "|x=" + Birlestir(HaricGruplar)
            : "g=" + Birlestir(Gruplar);

        /// <summary>
        /// Trims, uppercases, drops blanks, removes duplicates and sorts ordinally, so order and
        /// case do not change the result.
        /// </summary>
        private static string Birlestir(IEnumerable<string> kodlar) =>
            string.Join(',', kodlar.Select(k => k.Trim().ToUpperInvariant()).Where(k => k.Length > 0)
                                   .Distinct().OrderBy(k => k, StringComparer.Ordinal));
    }

    public sealed record PatronGrafikCariAyHam(
        decimal Devir,
        IReadOnlyList<PatronGrafikCariAySatiri> Aylar,
        int GuncelKurluCari = 0);

    public sealed record PatronGrafikCariAySatiri(string Ay, decimal Borc, decimal Alacak);

    public sealed record PatronGrafikCariHareketHam(
        IReadOnlyList<PatronGrafikCariHareketSatiri> Satirlar,
        decimal Borc,
        decimal Alacak,
        int Adet,
        int GuncelKurluCari = 0);

    public sealed record PatronGrafikCariHareketSatiri(
        string CariKod,
        string Unvan,
        DateTime Tarih,
        int EvrakTip,
        bool Iade,
        string? Seri,
        int Sira,
        string? BelgeNo,
        string? Aciklama,
        int Tip,
        decimal Meblag);
}
