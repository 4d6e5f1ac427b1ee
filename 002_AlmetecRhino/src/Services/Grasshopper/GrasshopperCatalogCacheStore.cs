/*
 * Keeps one cached Grasshopper catalogue in a per-user file. Load decodes it through
 * GrasshopperCatalogCacheCodec and Save encodes and writes it. Neither method lets an exception
 * escape, so a cache problem never reaches the caller.
 */
using System;
using System.IO;
using Almetec.Core.Models.Grasshopper;
using Almetec.Core.Services.Grasshopper;

namespace Almetec.Rhino.Services.Grasshopper;

public sealed class GrasshopperCatalogCacheStore
{
    /// <summary>
    /// The cache lives in a per-user application data folder, under Almetec.
    /// </summary>
    private static readonly string CacheFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Almetec",
        "grasshopper-catalog.json");

    public CachedGrasshopperCatalog? Load()
    {
        if (!File.Exists(CacheFilePath))
            return null;
        try
        {
            // Content that cannot be read or decoded is treated like a missing file and yields
            // null.
            return GrasshopperCatalogCacheCodec.Deserialize(File.ReadAllText(CacheFilePath));
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void Save(CachedGrasshopperCatalog cached)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFilePath)!);
            // Writing a temporary file first and then moving it over the cache means a reader sees
            // either the old file or a complete new one. The process id keeps concurrent processes
            // from sharing the temporary name.
            var tmp = $"{CacheFilePath}.{Environment.ProcessId}.tmp";
            File.WriteAllText(tmp, GrasshopperCatalogCacheCodec.Serialize(cached));
            File.Move(tmp, CacheFilePath, overwrite: true);
        }
        catch (Exception)
        {
        }
    }
}
