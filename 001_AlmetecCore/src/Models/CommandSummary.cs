/*
 * A positional record giving a command's id, name, platform, favorite flag and timestamps.
 */
using System;
using Almetec.Core.Enums;

namespace Almetec.Core.Models;

public record CommandSummary(Guid Id, string Name, Platform Platform, bool Favorite, DateTime CreatedAt, DateTime UpdatedAt);
