using System.Reflection;

namespace IsYeriApi.Tests.Payments;

/// <summary>Arayüzün her çağrısını tek bir cevap fonksiyonuna yönelten sahte; çağrılan adlar kaydedilir.</summary>
public class Sahte<T> : DispatchProxy where T : class
{
    public Func<string, object?[], object?> Cevap { get; set; } = (_, _) => null;
    public List<string> Cagrilar { get; } = new();

    public static (T Nesne, Sahte<T> Kontrol) Kur(Func<string, object?[], object?> cevap)
    {
        var nesne = Create<T, Sahte<T>>();
        var kontrol = (Sahte<T>)(object)nesne;
        kontrol.Cevap = cevap;
        return (nesne, kontrol);
    }

    /// <summary>
    /// Every interface call lands here. The name is logged before Cevap runs, so Cagrilar also
    /// lists calls whose answer throws.
    /// </summary>
    protected override object? Invoke(MethodInfo? yontem, object?[]? args)
    {
        Cagrilar.Add(yontem!.Name);
        var sonuc = Cevap(yontem.Name, args ?? []);
        // Task<X> dönen yöntemler için sonuç Task.FromResult ile sarılır.
        if (yontem.ReturnType.IsGenericType && yontem.ReturnType.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var tip = yontem.ReturnType.GetGenericArguments()[0];
            // FromResult is generic, so it is closed over the awaited type at run time before it
            // wraps Cevap's answer.
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(tip).Invoke(null, [sonuc]);
        }
        return yontem.ReturnType == typeof(Task) ? Task.CompletedTask : sonuc;
    }
}
