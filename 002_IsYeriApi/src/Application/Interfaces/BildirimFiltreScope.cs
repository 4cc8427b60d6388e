/*
 * Three filter scopes, Tumu, Mudur and Kendi, passed with a current user id into the
 * IBildirimRepository and IBildirimService queries.
 */
namespace IsYeriApi.Application.Interfaces;

public enum BildirimFiltreScope
{
    Tumu,
    Mudur,
    Kendi
}
