using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Pos;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace IsYeriApi.Tests.Payments;

/// <summary>Makbuz kesme ve kalem ekleme kuralları; Mikro'ya yazmadan önceki dallar.</summary>
public sealed class TahsilatMakbuzServiceTests
{
    /// <summary>
    /// The repository fake answers null to every call. These tests only assert that it is never
    /// reached.
    /// </summary>
    private static (TahsilatMakbuzService Servis, Sahte<ITahsilatMakbuzRepository> Repo) Kur(TahsilatMakbuzOptions? ayar = null)
    {
        var (repo, kontrol) = Sahte<ITahsilatMakbuzRepository>.Kur((_, _) => null);
        return (new TahsilatMakbuzService(repo, Options.Create(ayar ?? new TahsilatMakbuzOptions()),
            NullLogger<TahsilatMakbuzService>.Instance), kontrol);
    }

    [Fact]
    public async Task Gecersiz_makbuz_mikroya_gitmeden_reddedilir()
    {
        var (servis, repo) = Kur();
        Task Kes(TahsilatMakbuzOlusturIstekDto istek) => servis.OlusturAsync(istek, 1, "Ali");

        // A cari code of only whitespace is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => Kes(new() { CariKod = " ", Tutar = 10 }));
        // Kalemli istekte nakit kalem kabul edilmez.
        await Assert.ThrowsAsync<ArgumentException>(() => Kes(new()
        {
            CariKod = "120.01", Kalemler = [new TahsilatMakbuzKalemIstekDto { Tip = 0, Tutar = 10 }],
        }));
        // Tip 2 with a due date two days back is refused, and the message must name the past due
        // date.
        var gecmisVade = await Assert.ThrowsAsync<ArgumentException>(() => Kes(new()
        {
            CariKod = "120.01", Tip = 2, Tutar = 10, Vade = DateTime.Today.AddDays(-2),
        }));
        Assert.Contains("vadesi bugünden önce", gecmisVade.Message);
        // For Tip 1 a due date is refused even when it lies in the future.
        await Assert.ThrowsAsync<ArgumentException>(() => Kes(new()
        {
            CariKod = "120.01", Tip = 1, Tutar = 10, Vade = DateTime.Today.AddDays(30),
        }));
        // Every refusal above must happen before any repository call.
        Assert.Empty(repo.Cagrilar);
    }

    [Fact]
    public async Task Hesap_ayari_eksikse_ayar_hatasi_doner()
    {
        // A whitespace-only Nakit.Kod counts as a missing account setting and throws the settings
        // exception, not ArgumentException.
        var (servis, repo) = Kur(new TahsilatMakbuzOptions { Nakit = new() { Kod = " " } });
        await Assert.ThrowsAsync<MakbuzAyarEksikException>(() => servis.OlusturAsync(
            new TahsilatMakbuzOlusturIstekDto { CariKod = "120.01", Tip = 0, Tutar = 10 }, 1, "Ali"));
        // Adding a Tip 0 item to makbuz 5 fails as an argument error, not as a settings error.
        await Assert.ThrowsAsync<ArgumentException>(() => servis.KalemEkleAsync(
            5, new TahsilatMakbuzKalemIstekDto { Tip = 0, Tutar = 10 }, 1, "Ali", true, ""));
        Assert.Empty(repo.Cagrilar);
    }
}
