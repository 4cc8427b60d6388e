/*
 * Builds and opens SQL Server connections. The base string is read once from "DefaultConnection",
 * given pooling, retry and timeout settings, and cached. On every call it may be rewritten to a
 * per-firm database chosen from configuration and the current firm code, and these per-firm
 * strings are cached by code. Opening a connection allows 5 seconds. After a SqlException it
 * clears all pools and tries once more, and open failures that were not caller cancellations are
 * rethrown as VeritabaniErisilemezException. Yenile empties both caches, so the next open reads
 * configuration again.
 */
using System.Collections.Concurrent;
using IsYeriApi.Common;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Data;

public class SqlConnectionFactory
{
   private readonly IConfiguration _configuration;
   private const int BaglantiAcmaZamanAsimiSaniye = 5;

   /// <summary>
   /// Keyed by firm code without regard to case, so "ABC" and "abc" share one entry.
   /// </summary>
   private readonly ConcurrentDictionary<string, string> _firmaDizeleri =
      new(StringComparer.OrdinalIgnoreCase);

   private string? _connectionString;

   public SqlConnectionFactory(IConfiguration configuration)
   {
      _configuration = configuration;
   }

   public void Yenile()
   {
      _connectionString = null;
      _firmaDizeleri.Clear();
   }

   /// <summary>
   /// A single firm with no database of its own gets the base string unchanged. When there are
   /// several firms and none is set for this firm, a name is derived from the base InitialCatalog.
   /// If the base has no catalog either, the base string is returned.
   /// </summary>
   private string FirmaBaglantiDizesi(string temel)
   {
      var firmalar = CalismaFirmalari.Coz(_configuration);
      bool coklu = firmalar.Count > 1;

      if (!coklu
          && string.IsNullOrWhiteSpace(firmalar[0].UygulamaVeritabani))
      {
         return temel;
      }

      var firma = CalismaFirmalari.Sec(firmalar, CalismaFirmasiBaglami.Kod);

      string? hedefDb = firma.UygulamaVeritabani;

      if (coklu && string.IsNullOrWhiteSpace(hedefDb))
      {
         string? baslangic = new SqlConnectionStringBuilder(temel).InitialCatalog;
         if (!string.IsNullOrWhiteSpace(baslangic))
         {
            hedefDb = CalismaFirmalari.UygulamaVeritabaniAdi(firma, baslangic);
         }
      }
      if (string.IsNullOrWhiteSpace(hedefDb))
      {
         return temel;
      }

      // The first string built for a firm code is kept, even if configuration later changes, until
      // Yenile clears the cache.
      return _firmaDizeleri.GetOrAdd(firma.Kod, _ =>
      {
         var builder = new SqlConnectionStringBuilder(temel)
         {
            InitialCatalog = hedefDb,
         };
         return builder.ConnectionString;
      });
   }

   private string BaglantiDizesi()
   {
      if (_connectionString is not null)
      {
         return FirmaBaglantiDizesi(_connectionString);
      }

      var connectionString = _configuration.GetConnectionString("DefaultConnection");

      if (string.IsNullOrWhiteSpace(connectionString))
      {
         throw new VeritabaniErisilemezException(new KurulumTamamlanmamisException());
      }

      // LoadBalanceTimeout limits a pooled connection's lifetime to 480 seconds. ConnectTimeout is
      // 8 seconds, but TryOpenAsync cancels after 5, so a slow open usually ends by cancellation
      // first.
      var builder = new SqlConnectionStringBuilder(connectionString)
      {
         LoadBalanceTimeout = 480,
         ConnectRetryCount = 1,
         ConnectRetryInterval = 2,
         ConnectTimeout = 8
      };
      _connectionString = builder.ConnectionString;
      return FirmaBaglantiDizesi(_connectionString);
   }

   public Task<SqlConnection> CreateOpenConnectionAsync()
   {
      return CreateOpenConnectionAsync(CancellationToken.None);
   }

   public async Task<SqlConnection> CreateOpenConnectionAsync(
      CancellationToken cancellationToken)
   {
      try
      {
         return await TryOpenAsync(cancellationToken);
      }
      catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
      {
         throw new VeritabaniErisilemezException(null);
      }
      catch (SqlException) when (!cancellationToken.IsCancellationRequested)
      {
         // İlk deneme SQL'e ulaşamadı (kısa bir WAN kesintisi/sunucu restart'ı).
         // Ölü bağlantılar havuzda kalmış olabilir; havuzu boşaltıp BİR kez daha dene.
         SqlConnection.ClearAllPools();
      }

      // Bu noktaya yalnızca SqlException düştüyse gelinir (iptal/timeout erken çıkar).
      try
      {
         // The retry gets a fresh 5-second window and rereads the connection string.
         return await TryOpenAsync(cancellationToken);
      }
      catch (Exception deneme2Hatasi) when (
         deneme2Hatasi is SqlException ||
         (deneme2Hatasi is OperationCanceledException
          && !cancellationToken.IsCancellationRequested))
      {
         throw new VeritabaniErisilemezException(deneme2Hatasi);
      }
   }

   private async Task<SqlConnection> TryOpenAsync(CancellationToken cancellationToken)
   {
      // Linking the tokens lets either the caller or the timer stop OpenAsync.
      using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
      cts.CancelAfter(TimeSpan.FromSeconds(BaglantiAcmaZamanAsimiSaniye));

      var connection = new SqlConnection(BaglantiDizesi());
      try
      {
         await connection.OpenAsync(cts.Token);
         return connection;
      }
      catch
      {
         // The connection that failed to open is disposed before rethrowing, so it does not leak.
         await connection.DisposeAsync();
         throw;
      }
   }
}
