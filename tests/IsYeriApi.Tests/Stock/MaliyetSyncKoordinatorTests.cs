using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Application.Services;
using IsYeriApi.Contracts.StokMaliyet;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace IsYeriApi.Tests.Stock;

/// <summary>Maliyet senkron kapısı: kapalıyken koşmaz, talep debounce'lanır, arka plan 1000'lik parçalarla işler.</summary>
public class MaliyetSyncKoordinatorTests
{
    private static (MaliyetSyncKoordinator, SayanServis) Kur(bool acik)
    {
        var servis = new SayanServis();
        // The factory returns the same instance in every scope, so counts survive across the
        // coordinator's scopes.
        var sp = new ServiceCollection().AddScoped<IStokMaliyetService>(_ => servis).BuildServiceProvider();
        var k = new MaliyetSyncKoordinator(sp, new SabitAyar<StokMaliyetOptions>(new StokMaliyetOptions { Enabled = acik }),
            NullLogger<MaliyetSyncKoordinator>.Instance);
        return (k, servis);
    }

    [Fact]
    public async Task Kapaliyken_kosmaz_talep_debounce_edilir()
    {
        var (kapali, s0) = Kur(acik: false);
        await kapali.TalepUzerineSyncAsync(CancellationToken.None);
        // When disabled, neither path reaches the service.
        Assert.Equal(0, await kapali.ArkaPlanSyncAsync(100, CancellationToken.None));
        Assert.Empty(s0.Istekler);

        var (acik, s1) = Kur(acik: true);
        await acik.TalepUzerineSyncAsync(CancellationToken.None);
        await acik.TalepUzerineSyncAsync(CancellationToken.None);
        // Two back-to-back requests run only one reconcile.
        Assert.Equal(1, s1.Reconcile);
        Assert.Equal([1000, 1000], s1.Istekler);
    }

    [Fact]
    public async Task Arka_plan_bin_hareketlik_parcalarla_ve_bos_parcada_durur()
    {
        var (k, s) = Kur(acik: true);
        // 2500 is processed as 1000 + 1000 + 500, with the last chunk cut to the remainder.
        Assert.Equal(2500, await k.ArkaPlanSyncAsync(2500, CancellationToken.None));
        Assert.Equal([1000, 1000, 500], s.Istekler);

        s.Bos = true;
        // A chunk that returns 0 ends the loop, and the reported total is 0.
        Assert.Equal(0, await k.ArkaPlanSyncAsync(2500, CancellationToken.None));
    }

    private sealed class SayanServis : IStokMaliyetService
    {
        public List<int> Istekler { get; } = [];
        public int Reconcile { get; private set; }
        public bool Bos { get; set; }

        public Task<int> IncrementalSyncAsync(int maxHareket, CancellationToken ct)
        {
            Istekler.Add(maxHareket);
            // Returning the full chunk size makes the coordinator keep going until its limit.
            return Task.FromResult(Bos ? 0 : maxHareket);
        }

        public Task<int> ReconcileSatisLoglariAsync(bool arkaPlan, CancellationToken ct)
        {
            Reconcile++;
            return Task.FromResult(0);
        }

        public Task<StokMaliyetBootstrapSonuc> BootstrapAsync(bool reset, CancellationToken ct) => throw new NotSupportedException();
        public Task<StokMaliyetOkuma> GetMaliyetAsync(string stokKodu, bool plasiyerMi, CancellationToken ct) => throw new NotSupportedException();
        public Task<IReadOnlyList<StokMaliyetOkuma>> GetTumMaliyetlerAsync(bool plasiyerMi, CancellationToken ct) => throw new NotSupportedException();
    }
}
