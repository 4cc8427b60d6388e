namespace IsYeriApi.Contracts.Raporlar;

/// <summary>Muadil grubunun bir kalemi (stok kartı).</summary>
public record MuadilKalemDto
{
    public string StoKod { get; init; } = "";
    public string StoIsim { get; init; } = "";
    public string Birim { get; init; } = "";
}

/// <summary>Marka sözcükleri çıkarılmış ortak ad anahtarıyla eşleşen muadil grup önerisi.</summary>
public record MuadilOneriDto
{
    public string Anahtar { get; init; } = "";
    public string Baslik { get; init; } = "";
    public int KodSayisi { get; init; }
    public bool BirimTutarsiz { get; init; }
    public string BirimOrnek { get; init; } = "";
    public IReadOnlyList<MuadilOneriUyeDto> Uyeler { get; init; } = [];
}

/// <summary>Öneriye giren stok kartı.</summary>
public record MuadilOneriUyeDto
{
    public string StoKod { get; init; } = "";
    public string StoIsim { get; init; } = "";
    public string Birim { get; init; } = "";
}

/// <summary>Öneri reddetme isteği.</summary>
public record MuadilOneriRedDto
{
    public string Anahtar { get; init; } = "";
}

/// <summary>Grup kaydetme isteği; GrupId yoksa yeni grup açılır, varsa grup ve kalemleri güncellenir.</summary>
public record MuadilGrupUpsertDto
{
    public int? GrupId { get; init; }
    public string GrupAd { get; init; } = "";
    public string? Birim { get; init; }
    public bool Aktif { get; init; } = true;
    public string? NotAciklama { get; init; }
    public List<string>? StoKodlar { get; init; }
}
