/*
 * Carries one row of seven values (text fields, a decimal amount and two flags) as an immutable
 * positional record with no logic of its own.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using QRCoder;

namespace IsYeriApi.Common;

/// <summary>
/// Being a record, two rows are equal when all seven properties match.
/// </summary>
public sealed record PatronCariMatrisSatiri(
    string Kod,
    string Unvan,
    string VergiNo,
    string GrupKod,
    decimal Bakiye,
    bool Grup,
    bool Ortak);
