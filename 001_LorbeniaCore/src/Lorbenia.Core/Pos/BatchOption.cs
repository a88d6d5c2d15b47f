/*
 * Pairs a catalog batch with an optional day count that may be null.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
namespace Lorbenia.Core.Pos;

public sealed record BatchOption(CatalogBatch Batch, long? Days);
