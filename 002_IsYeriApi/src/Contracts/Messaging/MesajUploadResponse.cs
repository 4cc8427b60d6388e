/*
 * Immutable response record holding Url and Mime strings and an int Boyut.
 */
namespace IsYeriApi.Contracts.Messaging;

public sealed record MesajUploadResponse(string Url, string Mime, int Boyut);
