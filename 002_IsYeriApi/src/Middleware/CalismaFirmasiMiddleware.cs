using IsYeriApi.Common;
using Microsoft.Extensions.Configuration;

namespace IsYeriApi.Middleware;

/// <summary>
/// İstekte gelen X-Calisma-Firmasi başlık değerini <see cref="CalismaFirmasiBaglami"/> yuvasına yazar.
/// Birden fazla çalışma firması tanımlıysa etkin firma kodu <see cref="CalismaFirmalari.Sec"/> ile
/// seçilir; tek firma kurulumunda etkin kod boş kalır.
/// </summary>
public static class CalismaFirmasiMiddleware
{
    public static IApplicationBuilder UseCalismaFirmasi(this IApplicationBuilder app)
    {
        return app.Use(async (ctx, next) =>
        {
            // A missing header becomes an empty string, not null.
            var baslik = ctx.Request.Headers["X-Calisma-Firmasi"].ToString();
            // The company list is resolved on every request from configuration.
            var tum = CalismaFirmalari.Coz(ctx.RequestServices.GetService<IConfiguration>());
            // With one company or none, no selection is made and the active code stays null; the
            // raw header is still stored.
            var etkin = tum.Count > 1 ? CalismaFirmalari.Sec(tum, baslik).Kod : null;
            // Disposing the scope after next returns clears the context for this request,
            // including when a later component throws.
            using (CalismaFirmasiBaglami.Kullan(baslik, etkin))
            {
                await next(ctx);
            }
        });
    }
}
