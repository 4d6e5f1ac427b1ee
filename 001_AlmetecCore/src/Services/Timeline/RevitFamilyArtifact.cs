/*
 * Records for a family blob (path, SHA-256, byte size) and named family types with parameters.
 */
using System.Text.Json.Nodes;

namespace Almetec.Core.Services.Timeline;

public sealed record RevitFamilyBlobRef(string Path, string Sha256, long SizeBytes);

public sealed record RevitFamilyTypeDefinition(string IdentityId, string Name, ParameterBag Parameters);
