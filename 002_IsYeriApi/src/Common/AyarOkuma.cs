/*
 * Configuration helpers: choosing flag defaults by install kind, binding a section while skipping
 * some keys, and registering options that are built by a custom read function over the root
 * configuration instead of by binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Common;

public static class AyarOkuma
{
    public const string UygulamaVeritabaniAnahtari = "Kurulum:UygulamaVeritabani";

    /// <summary>
    /// An install counts as a product install when Kurulum:UygulamaVeritabani has a non-blank
    /// value.
    /// </summary>
    public static bool UrunKurulumuMu(IConfiguration kok)
        => kok != null && !string.IsNullOrWhiteSpace(kok[UygulamaVeritabaniAnahtari]);

    public static bool Bayrak(IConfiguration kok, string anahtar, bool urunVarsayilani, bool teknoVarsayilani)
    {
        // A parsable explicit value always wins; " false " parses because it is trimmed, while any
        // unparsable text falls through to the defaults.
        if (kok != null && bool.TryParse(kok[anahtar]?.Trim(), out var deger))
            return deger;
        // For example, if the key is missing and the database setting is blank, the result is
        // teknoVarsayilani.
        return !UrunKurulumuMu(kok) ? teknoVarsayilani : urunVarsayilani;
    }

    public static void HaricBagla(IConfiguration bolum, object hedef, params string[] haricAnahtarlar)
    {
        // Excluding "Foo" removes "Foo" and "Foo:Bar" but keeps "FooBar". The empty key, which is
        // the section itself, is skipped.
        IEnumerable<KeyValuePair<string, string>> kalan = bolum.AsEnumerable(makePathsRelative: true)
            .Where(kv => kv.Key.Length > 0 && !haricAnahtarlar.Any(h =>
                kv.Key.Equals(h, StringComparison.OrdinalIgnoreCase)
                || kv.Key.StartsWith(h + ":", StringComparison.OrdinalIgnoreCase)));
        // Binding reads from an in-memory copy, so hedef does not follow later changes to the
        // configuration.
        new ConfigurationBuilder().AddInMemoryCollection(kalan).Build().Bind(hedef);
    }

    public static bool VarMi(IConfiguration bolum, string anahtar)
        => bolum.GetChildren().Any(c => string.Equals(c.Key, anahtar, StringComparison.OrdinalIgnoreCase));

    public static IServiceCollection AyarOkuyucuKaydet<T>(this IServiceCollection servisler, IConfiguration kok,
        Func<IConfiguration, T> oku) where T : class
    {
        servisler.AddOptions();
        // The transient factory calls oku on the root for each new instance. Any registered
        // configure, post-configure and validate steps still run on the result.
        servisler.AddTransient<IOptionsFactory<T>>(sp => new OkuyanFabrika<T>(kok, oku,
            sp.GetServices<IConfigureOptions<T>>(),
            sp.GetServices<IPostConfigureOptions<T>>(),
            sp.GetServices<IValidateOptions<T>>()));
        // The change token is tied to the root, so monitored options are rebuilt when any part of
        // the configuration reloads.
        servisler.AddSingleton<IOptionsChangeTokenSource<T>>(new ConfigurationChangeTokenSource<T>(kok));
        return servisler;
    }

    sealed class OkuyanFabrika<T> : OptionsFactory<T> where T : class
    {
        readonly IConfiguration kok;
        readonly Func<IConfiguration, T> oku;

        public OkuyanFabrika(IConfiguration kok, Func<IConfiguration, T> oku,
            IEnumerable<IConfigureOptions<T>> kurulumlar,
            IEnumerable<IPostConfigureOptions<T>> sonKurulumlar,
            IEnumerable<IValidateOptions<T>> dogrulamalar)
            : base(kurulumlar, sonKurulumlar, dogrulamalar)
        {
            this.kok = kok;
            this.oku = oku;
        }

        /// <summary>
        /// The options name is ignored, so every named instance comes from the same oku call.
        /// </summary>
        protected override T CreateInstance(string name) => oku(kok);
    }
}
