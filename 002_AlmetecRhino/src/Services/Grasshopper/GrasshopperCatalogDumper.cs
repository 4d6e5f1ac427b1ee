/*
 * Produces the Grasshopper catalogue and an environment signature from the live component server,
 * running both on Rhino's UI thread. Dump walks the object proxies, instantiates each one, and
 * turns its description and parameters into RawGrasshopperProxy records for
 * GrasshopperCatalogBuilder. Proxies that fail are counted as skipped rather than ending the dump.
 * CaptureSignature passes the Rhino version, Versioning.VersionString and each library's id, name
 * and version to GrasshopperEnvironmentSignatureBuilder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;
using Almetec.Core.Models.Grasshopper;
using Almetec.Core.Services.Grasshopper;

namespace Almetec.Rhino.Services.Grasshopper;

public sealed class GrasshopperCatalogDumper
{
    public Task<GrasshopperDumpResult> DumpAsync() => RunOnUiThread(Dump);

    public Task<GrasshopperEnvironmentSignature> CaptureEnvironmentSignatureAsync() => RunOnUiThread(CaptureSignature);

    private static Task<T> RunOnUiThread<T>(Func<T> work)
    {
        // On the UI thread the work runs inline. An exception from it is therefore thrown
        // synchronously from this call rather than stored in the task.
        if (!RhinoApp.InvokeRequired)
            return Task.FromResult(work());

        // Off the UI thread the work is queued with InvokeOnUiThread, and the TaskCompletionSource
        // carries its result or exception back to the awaiting caller.
        var tcs = new TaskCompletionSource<T>();
        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                tcs.TrySetResult(work());
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });
        return tcs.Task;
    }

    private static GrasshopperEnvironmentSignature CaptureSignature()
    {
        var server = Instances.ComponentServer
                     ?? throw new InvalidOperationException(
                         "Grasshopper ComponentServer is unavailable — the catalog dump must run inside a loaded Grasshopper process.");

        // Null library names and versions become empty strings.
        var libraries = server.Libraries.Select(lib => new GrasshopperLibraryDescriptor
        {
            Id = lib.Id.ToString(),
            Name = lib.Name ?? string.Empty,
            Version = lib.Version ?? string.Empty,
        });

        return GrasshopperEnvironmentSignatureBuilder.Build(
            RhinoApp.Version.ToString(),
            Versioning.VersionString,
            libraries);
    }

    private static GrasshopperDumpResult Dump()
    {
        // Harvest is a lazy iterator, so skipped counts only the proxies that Build actually
        // enumerates. It is read only after Build returns.
        var skipped = 0;
        var rawProxies = Harvest(() => skipped++);
        var catalog = GrasshopperCatalogBuilder.Build(rawProxies);
        return new Core.Models.Grasshopper.GrasshopperDumpResult { Catalog = catalog, SkippedProxyCount = skipped };
    }

    private static IEnumerable<RawGrasshopperProxy> Harvest(Action onSkipped)
    {
        // Because this is inside an iterator, the null-server throw happens on first enumeration,
        // not when Harvest is called.
        var server = Instances.ComponentServer
                     ?? throw new InvalidOperationException(
                         "Grasshopper ComponentServer is unavailable — the catalog dump must run inside a loaded Grasshopper process.");

        foreach (var proxy in server.ObjectProxies)
        {
            // Each proxy is tried on its own, so a failing one adds to the skip count instead of
            // ending the walk.
            var harvested = TryHarvestProxy(proxy);
            if (harvested is not null)
                yield return harvested;
            else
                onSkipped();
        }
    }

    /// <summary>
    /// Returns the raw proxy descriptor, or <c>null</c> if the proxy should be skipped
    /// (invalid descriptor, failed instantiation, or other non-recoverable error).
    /// </summary>
    private static RawGrasshopperProxy? TryHarvestProxy(IGH_ObjectProxy proxy)
    {
        try
        {
            var desc = proxy.Desc;
            // Proxies without a descriptor or with a blank name are skipped.
            if (desc is null || string.IsNullOrWhiteSpace(desc.Name))
                return null;

            // The instance is needed to read parameters and to tell components from other objects.
            // Any exception from here down lands in the catch and skips the proxy.
            var instance = proxy.CreateInstance();
            var component = instance as IGH_Component;

            return new RawGrasshopperProxy
            {
                Name = desc.Name,
                NickName = desc.NickName ?? string.Empty,
                Description = NullIfEmpty(desc.Description),
                Category = desc.HasCategory ? desc.Category : null,
                SubCategory = desc.HasSubCategory ? desc.SubCategory : null,
                ComponentGuid = proxy.Guid.ToString(),
                Obsolete = proxy.Obsolete,
                IsComponent = component is not null,
                IsSpecial = IsSpecialObject(instance),
                Inputs = HarvestInputs(component),
                Outputs = HarvestOutputs(component, instance),
            };
        }
        catch
        {
            return null;
        }
    }

    private static List<RawGrasshopperParameter> HarvestInputs(IGH_Component? component)
    {
        // Non-components get an empty input list.
        return component is null ? new List<RawGrasshopperParameter>() : HarvestParams(component.Params.Input);
    }

    private static List<RawGrasshopperParameter> HarvestOutputs(IGH_Component? component, IGH_DocumentObject instance)
    {
        if (component is not null)
            return HarvestParams(component.Params.Output);
        // Param-backed specials (number slider, panel, boolean toggle, …): describe the instance itself as its output.
        return instance is IGH_Param param
            ? new List<RawGrasshopperParameter> { SelfParameter(param) }
            : new List<RawGrasshopperParameter>();
    }

    private static RawGrasshopperParameter SelfParameter(IGH_Param param)
    {
        // The instance itself becomes the object's single output, always marked as not optional.
        return new RawGrasshopperParameter
        {
            Name = param.Name ?? string.Empty,
            NickName = param.NickName ?? string.Empty,
            Description = NullIfEmpty(param.Description),
            Type = SafeParamTypeName(param),
            Optional = false,
        };
    }

    private static List<RawGrasshopperParameter> HarvestParams(IEnumerable<IGH_Param> @params)
    {
        // Parameter order follows the component's own input or output list.
        return @params.Select(p => new RawGrasshopperParameter
        {
            Name = p.Name ?? string.Empty,
            NickName = p.NickName ?? string.Empty,
            Description = NullIfEmpty(p.Description),
            Type = SafeParamTypeName(p),
            Optional = p.Optional,
        }).ToList();
    }

    private static string SafeParamTypeName(IGH_Param param)
    {
        var runtimeType = param.GetType();
        // The live TypeName is skipped for runtime types that CanReadLiveTypeName rejects. Both
        // then and when the live name is blank, the name comes from ResolveFromParamRuntimeType.
        if (!GrasshopperParamTypeNaming.CanReadLiveTypeName(runtimeType))
            return GrasshopperParamTypeNaming.ResolveFromParamRuntimeType(runtimeType);
        var live = param.TypeName;
        return string.IsNullOrWhiteSpace(live)
            ? GrasshopperParamTypeNaming.ResolveFromParamRuntimeType(runtimeType)
            : live;
    }

    /// <summary>
    /// An object is special when its runtime type is in GH_NumberSlider's namespace. A null
    /// instance gives false.
    /// </summary>
    private static bool IsSpecialObject(IGH_DocumentObject? instance) =>
        instance?.GetType().Namespace == typeof(GH_NumberSlider).Namespace;

    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
