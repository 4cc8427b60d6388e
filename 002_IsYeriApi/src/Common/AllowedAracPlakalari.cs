/*
 * Holds a fixed list of five plates, each with a written form and its tokens, and finds the one
 * matching free-form user input.
 */
using System.Collections.Generic;
using System.Linq;

namespace IsYeriApi.Common;

public static class AllowedAracPlakalari
{
    public sealed record Item(string Normal, string[] Tokens)
    {
        /// <summary>
        /// Joins the tokens with % and wraps them, so "20 HH 994" gives "%20%HH%994%".
        /// </summary>
        public string LikePattern { get; } = "%" + string.Join("%", Tokens) + "%";
    }

    public static readonly IReadOnlyList<Item> All = new[]
    {
        new Item("20 ADH 124", new[] { "20", "ADH", "124" }),
        new Item("20 HH 994",  new[] { "20", "HH", "994" }),
        new Item("20 AIA 514", new[] { "20", "AIA", "514" }),
        new Item("20 ABU 444", new[] { "20", "ABU", "444" }),
        new Item("20 ABM 138", new[] { "20", "ABM", "138" }),
    };

    /// <summary>Büyük/küçük harften bağımsız arar: önce kırpılmış ifadeyi kaydın normal
    /// yazımıyla, bulunamazsa tüm boşlukları atılmış (<c>20abu444</c>) halini kaydın
    /// birleştirilmiş token'larıyla karşılaştırır.</summary>
    public static Item Bul(string plaka)
    {
        // Null or whitespace-only input returns null without searching.
        if (string.IsNullOrWhiteSpace(plaka)) return null;
        Item normalize = All.FirstOrDefault(p => string.Equals(p.Normal, plaka.Trim(), System.StringComparison.OrdinalIgnoreCase));
        if (normalize != null) return normalize;
        // Every whitespace character is removed, including internal ones, so "20 AB U444" also
        // matches the "20ABU444" entry.
        string bosluksuz = new string(plaka.Where(c => !char.IsWhiteSpace(c)).ToArray());
        return All.FirstOrDefault(p => string.Equals(string.Concat(p.Tokens), bosluksuz, System.StringComparison.OrdinalIgnoreCase));
    }
}
