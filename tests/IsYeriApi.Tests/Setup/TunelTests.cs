using System.Text;
using IsYeriApi.Common;
using Xunit;

namespace IsYeriApi.Tests.Setup;

public class TunelTests
{
    /// <summary>
    /// The first three Base64 characters are replaced by "eyJ" and the padding is trimmed, giving
    /// the token the form the extractor accepts.
    /// </summary>
    private static readonly string Token = "eyJ" + Convert.ToBase64String(Encoding.UTF8.GetBytes(
        "{\"a\":\"hesap-0123456789\",\"t\":\"tunel-0123456789abcdef\",\"s\":\"c2lyLTAxMjM0NTY3ODlhYmNkZWZnaGlqa2xtbm9w\"}"))[3..].TrimEnd('=');

    [Fact]
    public void Token_komut_satirindan_ayiklanir_ve_gizlenir()
    {
        Assert.StartsWith("eyJ", Token);
        Assert.Equal(Token, Tunel.TokenAyikla("cloudflared.exe service install " + Token));
        Assert.Null(Tunel.TokenAyikla("eyJkisa"));
        // Two tokens on one line are ambiguous, so nothing is extracted.
        Assert.Null(Tunel.TokenAyikla(Token + " " + Token));
        Assert.DoesNotContain(Token, Tunel.Gizle("hata: --token " + Token, null));
    }

    /// <summary>
    /// A missing or malformed token is checked first. A foreign service outranks a missing tool. A
    /// dry run on our own service gives Prova; otherwise the result is install or reinstall.
    /// </summary>
    [Theory]
    [InlineData(null, true, TunelServisSahibi.Yok, false, TunelEylem.TokenYok)]
    [InlineData("bozuk", true, TunelServisSahibi.Yok, false, TunelEylem.TokenBozuk)]
    [InlineData("T", true, TunelServisSahibi.Yabanci, true, TunelEylem.YabanciServis)]
    [InlineData("T", false, TunelServisSahibi.Yok, true, TunelEylem.AracYok)]
    [InlineData("T", true, TunelServisSahibi.Bizim, true, TunelEylem.Prova)]
    [InlineData("T", true, TunelServisSahibi.Yok, false, TunelEylem.Kur)]
    [InlineData("T", true, TunelServisSahibi.Bizim, false, TunelEylem.YenidenKur)]
    public void Kurulum_karari(string? token, bool aracVar, TunelServisSahibi sahip, bool prova, TunelEylem beklenen)
        => Assert.Equal(beklenen, Tunel.Karar(token == "T" ? Token : token, aracVar, sahip, prova));
}
