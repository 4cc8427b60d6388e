using IsYeriApi.Application.Interfaces;

namespace IsYeriApi.Security;

/// <summary>Demo hesabı denetimi: raporlar demo hesapta kapalıdır.</summary>
public static class DemoKimlik
{
    /// <summary>Kimlik salt okunur demo hesabınınsa true; kimliksiz istekte false.</summary>
    public static bool IsDemo(this TokenValidationResult? kimlik) => kimlik?.DemoSaltOkunur == true;
}
