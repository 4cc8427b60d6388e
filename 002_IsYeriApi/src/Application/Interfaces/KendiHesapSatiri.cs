/*
 * Immutable row of id, user name, role, active flag and the stored password hash.
 */
namespace IsYeriApi.Application.Interfaces;

public sealed record KendiHesapSatiri(int Id, string KullaniciAdi, string Rol, bool Aktif, string SifreHash);
