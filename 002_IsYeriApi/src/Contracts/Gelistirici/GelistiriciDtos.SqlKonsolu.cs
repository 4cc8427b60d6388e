using System.Collections.Generic;

namespace IsYeriApi.Contracts.Gelistirici
{
    /// <summary>Geliştirici paneli SQL Konsolu isteği.</summary>
    public sealed class SqlKonsoluIstek
    {
        /// <summary>Çalıştırılacak TEK SELECT. Yıkıcı komutlar sunucuda reddedilir.</summary>
        public string Sql { get; init; } = null!;

        /// <summary>"root" (ana APP-DB) veya "firma" (firma DB setleri).</summary>
        public string Set { get; init; } = null!;

        /// <summary>Set=firma iken hedef firma kodu.</summary>
        public string? Firma { get; init; }
    }

    /// <summary>Geliştirici paneli SQL Konsolu sonucu.</summary>
    public sealed class SqlKonsoluSonucDto
    {
        /// <summary>Çalıştırılan veritabanı adı.</summary>
        public string Veritabani { get; init; } = "";

        /// <summary>
        /// Elapsed time in milliseconds, held as a long.
        /// </summary>
        public long SureMs { get; init; }
        /// <summary>
        /// Defaults to an empty array, so a result with no tables gives an empty list rather than
        /// null.
        /// </summary>
        public IReadOnlyList<SqlKonsoluTabloDto> Tablolar { get; init; } = System.Array.Empty<SqlKonsoluTabloDto>();

        /// <summary>Bir sonuç tablosunda döndürülen azami satır.</summary>
        public int AzamiSatir { get; init; }

        /// <summary>Sorgu veritabanında düştüyse hata.</summary>
        public SqlKonsoluHataDto? Hata { get; init; }

        /// <summary>Salt okunur denetimi sorguyu koşmadan durdurduysa açıklaması.</summary>
        public SqlKonsoluHataDto? SaltEngeli { get; init; }
    }

    /// <summary>Konsolun gösterdiği hata: mesaj ve varsa ayrıntı.</summary>
    public sealed class SqlKonsoluHataDto
    {
        public string Mesaj { get; init; } = "";
        public string? Ayrinti { get; init; }
    }

    public sealed class SqlKonsoluTabloDto
    {
        public string Ad { get; init; } = "";
        public IReadOnlyList<string> Kolonlar { get; init; } = System.Array.Empty<string>();
        /// <summary>
        /// Each row is a list of cell values whose positions match Kolonlar; any cell may be null.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<object?>> Satirlar { get; init; } = System.Array.Empty<IReadOnlyList<object?>>();
        public bool Kirpildi { get; init; }
    }
}
