using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace IsYeriApi.Infrastructure.Sistem;

/// <summary>
/// Derleme zamanında belge üretimi, giriş derlemesi GetDocument.Insider olduğunda
/// gerçekleşir.
/// </summary>
public static class DerlemeZamaniBelgeUretimi
{
    public const string UreticiDerlemesi = "GetDocument.Insider";

    public static bool SuAnMi(string? girisDerlemesi) =>
        girisDerlemesi == UreticiDerlemesi;

    public static bool SuAnMi() =>
        SuAnMi(Assembly.GetEntryAssembly()?.GetName().Name);

    /// <summary>
    /// Uygulama derlemesine ait arka plan servislerini çıkarır.
    /// Kimlik anahtarlı (keyed) servisler ve başka derlemelerden gelen servisler
    /// dokunulmadan kalır.
    /// </summary>
    public static int UygulamaServisleriniCikar(
        IServiceCollection servisler,
        Assembly uygulama)
    {
        // The list is materialized before removal, so the collection is not modified while it is
        // being enumerated.
        var uygulamaServisleri = servisler.Where(d =>
            d.ServiceType == typeof(IHostedService) &&
            !d.IsKeyedService &&
            TanimlandigiDerleme(d) == uygulama).ToList();

        foreach (var servis in uygulamaServisleri)
        {
            servisler.Remove(servis);
        }

        // The count lets the caller see how many services were dropped.
        return uygulamaServisleri.Count;
    }

    /// <summary>
    /// For a factory registration, the assembly is the one declaring the delegate's method, so a
    /// lambda written in the application counts as the application's own.
    /// </summary>
    private static Assembly? TanimlandigiDerleme(ServiceDescriptor d) =>
        d.ImplementationType?.Assembly
        ?? d.ImplementationInstance?.GetType().Assembly
        ?? d.ImplementationFactory?.Method.DeclaringType?.Assembly;
}
