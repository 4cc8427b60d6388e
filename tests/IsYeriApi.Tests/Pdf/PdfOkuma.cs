using IsYeriApi.Application.Options;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using UglyToad.PdfPig;

namespace IsYeriApi.Tests.Pdf;

/// <summary>PDF servislerinin ortak test girdileri ve üretilen belgenin sayfa metinleri.</summary>
internal static class PdfOkuma
{
    /// <summary>Her sayfanın sözcükleri, aralarında boşlukla.</summary>
    public static string[] Sayfalar(byte[] pdf)
    {
        using var belge = PdfDocument.Open(pdf);
        // Words are joined by single spaces, so assertions must match PdfPig's word split, not the
        // visual layout.
        return belge.GetPages().Select(s => string.Join(" ", s.GetWords().Select(w => w.Text))).ToArray();
    }

    public static IOptions<SaticiOptions> Satici() => Options.Create(new SaticiOptions
    {
        Unvan = "Öztürk Gıda Şirketi",
        Adres = "Çınar Sokak 7",
        Ilce = "Üsküdar",
        Il = "İstanbul",
        Tel = "02160000000",
        VergiDairesi = "Kadıköy",
        Vkn = "1234567890",
    });

    /// <summary>Logo ve kaşe bulunmayan boş bir içerik kökü.</summary>
    public static IWebHostEnvironment Ortam() => new BosOrtam(Directory.CreateTempSubdirectory("pdf-test").FullName);

    /// <summary>
    /// Null file providers make every logo or stamp lookup come back missing.
    /// </summary>
    private sealed class BosOrtam(string kok) : IWebHostEnvironment
    {
        public string WebRootPath { get; set; } = Path.Combine(kok, "wwwroot");
        public IFileProvider WebRootFileProvider { get; set; } = new NullFileProvider();
        public string ApplicationName { get; set; } = "IsYeriApi";
        public IFileProvider ContentRootFileProvider { get; set; } = new NullFileProvider();
        public string ContentRootPath { get; set; } = kok;
        public string EnvironmentName { get; set; } = "Development";
    }
}
