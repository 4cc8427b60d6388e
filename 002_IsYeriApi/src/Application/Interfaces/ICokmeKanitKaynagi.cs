/*
 * Supplies evidence for a process death by pid, exe path and start time, plus a nullable answer on
 * an unexpected machine shutdown.
 */
namespace IsYeriApi.Application.Interfaces;

public interface ICokmeKanitKaynagi
{
    SurecOlumKaniti SurecKanitiBul(int pid, string exeYolu, DateTime basUtc);
    bool? MakineBeklenmedikKapandiMi(DateTime acilisUtc);
}
