/*
 * Captures and restores Rhino display modes as timeline blueprints. Capture exports each named
 * display mode to a temporary .ini file, stores its text with the mode's id and name in a JSON
 * payload, and records Full fidelity, or Partial when export fails. Restore first reads and
 * validates every payload, then, in name order, deletes any existing mode with the captured id and
 * imports the stored .ini in its place. Every .ini file exists only inside one export or import
 * call and is deleted in a finally block.
 */
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Almetec.Core.Services.Timeline;

namespace Almetec.Rhino.Services.Timeline;

/// <summary>
/// Rhino display mode Timeline domain.
/// Capture and restore are intentionally separate APIs.
/// </summary>
internal sealed class RhinoDisplayDomain : ITimelineDomain
{
    private const string ImportReplaceLimitation =
        "RhinoCommon exposes no in-place display-mode setter; restore deletes and re-imports the mode from captured .ini, which reproduces the original DisplayModeDescription.Id for stable identity.";
    private const string RhinoDisplayFormat = "application/vnd.almetec.timeline.rhino-display+json;version=1";
    private readonly RhinoDoc _doc;

    /// <summary>
    /// A null document throws at construction, so every later use can rely on _doc.
    /// </summary>
    public RhinoDisplayDomain(RhinoDoc doc) => _doc = doc ?? throw new ArgumentNullException(nameof(doc));
    public string DomainId => "rhino-display";
    public IReadOnlyList<string> DependsOn { get; } = Array.Empty<string>();
    public IReadOnlyList<string> RestoredIdentityIds { get; private set; } = Array.Empty<string>();

    public TimelineDomainCapture Capture(TimelineCaptureContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var blueprints = new List<TimelineBlueprint>();
        var entries = new List<TimelineManifestEntry>();

        // Modes with an empty id are skipped and the rest are sorted by English name with ordinal
        // comparison, so repeated captures list modes in the same order.
        foreach (var description in EnumerateDisplayModes())
        {
            var payload = CreatePayload(description);
            // The same shared JSON options are used in ReadPayload, so the two must stay matched
            // for payloads to round-trip.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, Almetec.Core.Constants.JsonDefaults.Options);
            blueprints.Add(new TimelineBlueprint(
                payload.IdentityId,
                DomainId,
                RhinoDisplayFormat,
                bytes,
                payload.Fidelity,
                null));
            entries.Add(new TimelineManifestEntry(
                payload.IdentityId,
                DomainId,
                payload.Fidelity,
                payload.Limitation));
        }

        return new TimelineDomainCapture(DomainId, blueprints, entries);
    }

    public void Restore(IReadOnlyList<TimelineBlueprint> blueprints, TimelineRestoreContext context)
    {
        ArgumentNullException.ThrowIfNull(blueprints);
        ArgumentNullException.ThrowIfNull(context);

        // ToArray reads and validates every blueprint before any mode is touched, so a wrong
        // format or bad payload aborts the restore without deleting anything.
        var payloads = blueprints
            .Select(ReadPayload)
            .OrderBy(payload => payload.Name, StringComparer.Ordinal)
            .ToArray();

        foreach (var payload in payloads)
            RestoreDisplayMode(payload);

        // Set only after every mode is restored; payloads skipped for empty .ini content are still
        // listed here.
        RestoredIdentityIds = payloads.Select(payload => payload.IdentityId).ToArray();
    }

    private RhinoDisplayBlueprintPayload CreatePayload(DisplayModeDescription description)
    {
        var ini = ExportIniContent(description);
        // A failed export still yields a payload, with an empty .ini, Partial fidelity and a
        // message naming the mode.
        var limitation = ini is null
            ? $"Display mode '{description.EnglishName}' could not be exported to .ini; only its name is captured."
            : ImportReplaceLimitation;

        return new RhinoDisplayBlueprintPayload(
            1,
            description.Id.ToString("D"),
            description.EnglishName,
            ini ?? string.Empty,
            description.InMenu,
            ini is null ? TimelineRestoreFidelity.Partial : TimelineRestoreFidelity.Full,
            limitation);
    }

    private void RestoreDisplayMode(RhinoDisplayBlueprintPayload payload)
    {
        // Partial payloads carry no .ini, so there is nothing to import and the existing mode is
        // left untouched.
        if (string.IsNullOrEmpty(payload.IniContent))
            return;

        var id = ParseIdentity(payload.IdentityId);
        // The existing mode is deleted first so that the import takes the captured id rather than
        // clashing with it.
        if (DisplayModeDescription.GetDisplayMode(id) is not null)
            DisplayModeDescription.DeleteDisplayMode(id);

        // The returned id must name a mode Rhino can look up, or the restore stops with an
        // exception.
        if (DisplayModeDescription.GetDisplayMode(ImportIniContent(payload)) is null)
            throw new InvalidOperationException($"Failed to restore Rhino display mode '{payload.Name}'.");
    }

    private static string? ExportIniContent(DisplayModeDescription description)
    {
        // The temp file name is built from the mode id, and the finally block removes it whether
        // or not the export succeeds.
        var path = CreateTempIniPath(description.Id);
        try
        {
            if (!DisplayModeDescription.ExportToFile(description, path) || !File.Exists(path))
                return null;
            // Read errors are not caught here and propagate out of Capture.
            return File.ReadAllText(path);
        }
        finally
        {
            DeleteIfExists(path);
        }
    }

    private static Guid ImportIniContent(RhinoDisplayBlueprintPayload payload)
    {
        var path = CreateTempIniPath(ParseIdentity(payload.IdentityId));
        try
        {
            File.WriteAllText(path, payload.IniContent);
            var id = DisplayModeDescription.ImportFromFile(path);
            // An empty GUID from the import is treated as failure and throws.
            if (id == Guid.Empty)
                throw new InvalidOperationException($"Failed to import Rhino display mode '{payload.Name}' from captured .ini.");
            return id;
        }
        finally
        {
            DeleteIfExists(path);
        }
    }

    private static IReadOnlyList<DisplayModeDescription> EnumerateDisplayModes()
        => DisplayModeDescription.GetDisplayModes()
            .Where(description => description.Id != Guid.Empty)
            .OrderBy(description => description.EnglishName, StringComparer.Ordinal)
            .ToArray();

    private static RhinoDisplayBlueprintPayload ReadPayload(TimelineBlueprint blueprint)
    {
        if (!string.Equals(blueprint.Format, RhinoDisplayFormat, StringComparison.Ordinal))
            throw new InvalidOperationException($"Unsupported Rhino display blueprint format: {blueprint.Format}");

        return JsonSerializer.Deserialize<RhinoDisplayBlueprintPayload>(blueprint.Payload, Almetec.Core.Constants.JsonDefaults.Options)
            ?? throw new InvalidOperationException($"Invalid Rhino display blueprint payload: {blueprint.IdentityId}");
    }

    private static Guid ParseIdentity(string identityId)
    {
        // Capture writes ids in the "D" format, which TryParse accepts; anything that is not a
        // GUID throws.
        if (Guid.TryParse(identityId, out var id))
            return id;

        throw new InvalidOperationException($"Rhino display mode Timeline identity must be a GUID: {identityId}");
    }

    private static string CreateTempIniPath(Guid id)
        => Path.Combine(Path.GetTempPath(), $"almetec_timeline_displaymode_{id:N}.ini");

    private static void DeleteIfExists(string path)
    {
        if (File.Exists(path))
            File.Delete(path);
    }
}
