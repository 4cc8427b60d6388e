namespace IsYeriApi.Application.Services;

/// <summary>Bir SQL Server örneğinin Windows hizmetinin durumu.</summary>
public enum SqlServisDurumu
{
    Bilinmiyor,
    Yok,
    Durdu,
    Basliyor,
    Duruyor,
    Calisiyor,
    Duraklatildi,
}
