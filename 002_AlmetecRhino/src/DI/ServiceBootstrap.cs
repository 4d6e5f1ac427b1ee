/*
 * Builds the add-in's service graph once, publishes it through ServiceContainer, and then starts
 * the pieces that must run from load: undo reporting, command registration, Grasshopper catalog
 * prebuilding and a localhost code-execution server. Initialize takes a lock and checks the
 * container's initialized flag, so a second call does not build a second graph. Static fields hold
 * the objects that Shutdown must dispose later. Most services are singletons. The agent and
 * command view models are transient, so each resolve creates a fresh view model that still shares
 * the singletons beneath it.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Almetec.Core.DI;
using Almetec.Core.Enums;
using Almetec.Core.Services;
using Almetec.Core.Services.Execution;
using Almetec.Core.Services.Timeline;
using Almetec.Core.ViewModels;
using Almetec.Rhino.Services;
using Almetec.Rhino.Services.Analysis;
using Almetec.Rhino.Services.Caching;
using Almetec.Rhino.Services.Grasshopper;
using Almetec.Rhino.Services.Storage;
using Almetec.Rhino.Services.Timeline;

namespace Almetec.Rhino.DI;

public static class ServiceBootstrap
{
    /// <summary>
    /// Serializes Initialize so that two threads cannot both see the container as uninitialized and
    /// each build a provider.
    /// </summary>
    private static readonly object _initLock = new object();
    /// <summary>
    /// Stays null when the server fails to start. Shutdown and the instance registration both check
    /// for null.
    /// </summary>
    private static LocalCodeExecutionServer? _localServer;
    private static InstanceRegistry? _instanceRegistry;
    /// <summary>
    /// These two are kept only so Shutdown can dispose the exact instances the container created.
    /// </summary>
    private static RhinoTimelineAdapter? _timelineAdapter;
    private static RhinoTurnTimelineHook? _timelineHook;

    public static void Initialize()
    {
        lock (_initLock)
        {
            // The check sits inside the lock, so a caller that waited on the lock sees the
            // finished container and returns.
            if (ServiceContainer.IsInitialized) return; // Already initialized — no-op
            InitializeCore();
        }

    }
    private static void InitializeCore()
    {
        // Registrations only describe construction. Each factory lambda below runs on the first
        // resolve of its service, not here.
        var services = new ServiceCollection();

        // Core services
        var settings = RhinoSettings.Load();
        // Settings are loaded eagerly and registered as an instance, so every consumer shares this
        // one object.
        services.AddSingleton<IAlmetecSettings>(settings);
        // A factory is needed because the constructor also takes the Platform value, which the
        // container cannot supply.
        services.AddSingleton<IAlmetecClient>(sp => new AlmetecClient(sp.GetRequiredService<IAlmetecSettings>(), Platform.Rhino));
        services.AddSingleton<IAuthService, Core.Services.AuthService>();

        // Rhino execution and analysis
        services.AddSingleton<ICodeExecutor, RhinoCodeExecutor>();
        services.AddSingleton<IObjectAnalyzer, RhinoObjectAnalyzer>();
        services.AddSingleton<IUndoTracker, RhinoUndoTracker>();
        // The same gate instance goes to ToolExecutor and to the local server, so agent tool calls
        // and HTTP requests pass through one gate.
        services.AddSingleton<Almetec.Core.Services.Execution.ExecutionGate>();
        services.AddSingleton<Almetec.Rhino.Services.Grasshopper.GrasshopperCatalogDumper>();
        services.AddSingleton<Almetec.Rhino.Services.Grasshopper.GrasshopperCatalogCacheStore>();
        // The prebuilder receives the same dumper and cache store singletons that component search
        // gets, so both work on one shared cache.
        services.AddSingleton<Almetec.Rhino.Services.Grasshopper.GrasshopperCatalogPrebuilder>(sp =>
            new Almetec.Rhino.Services.Grasshopper.GrasshopperCatalogPrebuilder(
                sp.GetRequiredService<Almetec.Rhino.Services.Grasshopper.GrasshopperCatalogDumper>(),
                sp.GetRequiredService<Almetec.Rhino.Services.Grasshopper.GrasshopperCatalogCacheStore>()));

        // Grasshopper actuators
        services.AddSingleton<Core.Services.IImageServices, Almetec.Rhino.Services.RhinoImageServices>();
        // Builder and editor are constructed explicitly so both receive the shared IImageServices
        // singleton.
        services.AddSingleton<IGrasshopperGraphBuilder>(sp => new Almetec.Rhino.Services.Grasshopper.RhinoGrasshopperGraphBuilder(
            sp.GetRequiredService<Core.Services.IImageServices>()));
        services.AddSingleton<ICanvasReader, Almetec.Rhino.Services.Grasshopper.RhinoCanvasReader>();
        services.AddSingleton<IGrasshopperGraphEditor>(sp => new Almetec.Rhino.Services.Grasshopper.RhinoGrasshopperGraphEditor(
            sp.GetRequiredService<Core.Services.IImageServices>()));
        // Canvas activator — ensures the GH canvas window is visible before mutations.
        services.AddSingleton<IGrasshopperCanvasActivator, Almetec.Rhino.Services.Grasshopper.RhinoGrasshopperCanvasActivator>();
        services.AddSingleton<IGrasshopperDocumentService>(sp => new Almetec.Rhino.Services.Grasshopper.RhinoGrasshopperDocumentService(
            sp.GetRequiredService<IGrasshopperCanvasActivator>()));
        // Search also takes the canvas activator, in addition to the catalog dumper and cache.
        services.AddSingleton<IGrasshopperComponentSearch>(sp => new Almetec.Rhino.Services.Grasshopper.RhinoGrasshopperComponentSearch(
            sp.GetRequiredService<Almetec.Rhino.Services.Grasshopper.GrasshopperCatalogDumper>(),
            sp.GetRequiredService<Almetec.Rhino.Services.Grasshopper.GrasshopperCatalogCacheStore>(),
            sp.GetRequiredService<IGrasshopperCanvasActivator>()));
        // The dispatcher bundles the five Grasshopper services. The same singleton is handed to
        // ToolExecutor and, through a resolve, to the local server.
        services.AddSingleton<GrasshopperToolDispatcher>(sp => new GrasshopperToolDispatcher(
            sp.GetRequiredService<IGrasshopperGraphBuilder>(),
            sp.GetRequiredService<ICanvasReader>(),
            sp.GetRequiredService<IGrasshopperGraphEditor>(),
            sp.GetRequiredService<IGrasshopperComponentSearch>(),
            sp.GetRequiredService<IGrasshopperDocumentService>()));

        // Background-task registry — append-only audit of every (re)execution
        // we fire on the user's behalf.
        services.AddSingleton<BackgroundTaskRegistry>();

        // Timeline persistence and undo reconciliation are independent of
        // automatic turn recording.
        services.AddSingleton<RhinoTimelineAdapter>();
        // This is a forwarding registration. Resolving the interface returns the concrete
        // singleton instead of creating a second adapter, so Shutdown disposes the only instance.
        services.AddSingleton<ITimelineAdapter>(sp => sp.GetRequiredService<RhinoTimelineAdapter>());
        // The hook is built on the same adapter singleton and forwarded to ITurnTimelineHook in
        // the same way.
        services.AddSingleton<RhinoTurnTimelineHook>(sp =>
            new RhinoTurnTimelineHook(sp.GetRequiredService<RhinoTimelineAdapter>()));
        services.AddSingleton<ITurnTimelineHook>(sp => sp.GetRequiredService<RhinoTurnTimelineHook>());

        // The hook is passed only when automatic turn recording is enabled, otherwise null.
        // ITimelineService is registered further down, which works because registration order does
        // not matter, only presence at resolve time.
        services.AddSingleton<IToolExecutor>(sp => new ToolExecutor(
            sp.GetRequiredService<ICodeExecutor>(),
            Platform.Rhino,
            sp.GetRequiredService<IObjectAnalyzer>(),
            sp.GetRequiredService<IUndoTracker>(),
            sp.GetRequiredService<Almetec.Core.Services.Execution.ExecutionGate>(),
            timelineHook: Almetec.Core.Services.Timeline.TimelineFeaturePolicy.AutomaticTurnRecordingEnabled ? sp.GetRequiredService<ITurnTimelineHook>() : null,
            timelineService: sp.GetRequiredService<ITimelineService>(),
            grasshopper: sp.GetRequiredService<GrasshopperToolDispatcher>()));

        services.AddSingleton<IDocumentContextProvider, RhinoDocumentContextProvider>();

        // Turn engine (provider-agnostic SDK driver)
        services.AddSingleton<Almetec.Core.Services.Execution.TurnRunner>(sp => new Almetec.Core.Services.Execution.TurnRunner(
            sp.GetRequiredService<IAlmetecClient>(),
            sp.GetRequiredService<IToolExecutor>(),
            sp.GetRequiredService<BackgroundTaskRegistry>()));

        // Selection serializer
        services.AddSingleton<ISelectionSerializer, Almetec.Rhino.Services.Storage.RhinoSelectionSerializer>();

        // Platform services
        services.AddSingleton<IAgenticService>(sp => new AgenticService(
            sp.GetRequiredService<Almetec.Core.Services.Execution.TurnRunner>(),
            sp.GetRequiredService<IToolExecutor>(),
            sp.GetRequiredService<IDocumentContextProvider>(),
            sp.GetRequiredService<IAlmetecClient>(),
            Platform.Rhino,
            PlatformVersion.Rhino8,
            objectAnalyzer: sp.GetRequiredService<IObjectAnalyzer>(),
            selectionSerializer: sp.GetRequiredService<ISelectionSerializer>(),
            timelineHook: Almetec.Core.Services.Timeline.TimelineFeaturePolicy.AutomaticTurnRecordingEnabled ? sp.GetRequiredService<ITurnTimelineHook>() : null));

        // The command store is created eagerly with the Rhino platform and shared as one instance.
        services.AddSingleton<ICommandStore>(new Almetec.Core.Services.CommandStore(Platform.Rhino));

        // Headless command execution
        services.AddSingleton<Almetec.Core.Services.Execution.SavedCommandExecutor>();
        // The conversation manager is a singleton, so every transient CommandViewModel works
        // against the same instance.
        services.AddSingleton<Almetec.Core.Services.CommandConversationManager>();
        services.AddSingleton<RhinoCommandRegistrar>();

        services.AddSingleton<ITimelineService, TimelineService>();

        services.AddSingleton<IConversationStore, RhinoConversationStore>();
        services.AddSingleton<ConversationManager>();

        // Both are singletons, so every AgentViewModel instance shares the same top bar and
        // attachments state.
        services.AddSingleton<TopBarViewModel>();
        services.AddSingleton<AttachmentsViewModel>();

        // ViewModels
        services.AddTransient<Core.ViewModels.AgentViewModel>(sp => new Core.ViewModels.AgentViewModel(
            sp.GetRequiredService<IAgenticService>(),
            sp.GetRequiredService<AttachmentsViewModel>(),
            sp.GetRequiredService<ConversationManager>(),
            sp.GetRequiredService<IAlmetecClient>(),
            sp.GetRequiredService<IAuthService>(),
            sp.GetRequiredService<IDocumentContextProvider>(),
            Platform.Rhino,
            PlatformVersion.Rhino8));

        // CommandViewModel gets the code executor directly as well as the agentic service, the
        // saved-command executor and the conversation manager.
        services.AddTransient<Core.ViewModels.CommandViewModel>(sp => new Core.ViewModels.CommandViewModel(
            sp.GetRequiredService<ICodeExecutor>(),
            sp.GetRequiredService<IAgenticService>(),
            sp.GetRequiredService<ICommandStore>(),
            sp.GetRequiredService<Core.Services.CommandConversationManager>(),
            sp.GetRequiredService<Core.Services.Execution.SavedCommandExecutor>(),
            sp.GetRequiredService<IAlmetecClient>(),
            sp.GetRequiredService<IAuthService>()));

        // The default provider does not validate registrations on build, so a missing dependency
        // surfaces only when something resolves it.
        var provider = services.BuildServiceProvider();
        ServiceContainer.Initialize(provider);

        // Resolving here forces the adapter and hook to be created now and keeps references to
        // them for Shutdown.
        _timelineAdapter = ServiceContainer.Instance.Resolve<RhinoTimelineAdapter>();
        _timelineHook = ServiceContainer.Instance.Resolve<RhinoTurnTimelineHook>();
        ServiceContainer.Instance.Resolve<IUndoTracker>().UndoDetected += OnUndoDetected;
        // These three steps are not wrapped, so an exception from any of them leaves Initialize.
        // Only the server start below catches its own failures.
        ServiceContainer.Instance.Resolve<RhinoCommandRegistrar>().RegisterAllCommands();
        ServiceContainer.Instance.Resolve<GrasshopperCatalogPrebuilder>().Start();
        // Start the localhost HTTP server so Rhino can be controlled externally (eg. via curl).
        StartLocalServer();
    }

    /// <summary>
    /// Tears down in a fixed order: the prebuilder stops first, then the instance registry is
    /// disposed before the server it advertises, then the timeline hook before the adapter it was
    /// built on. Each field is nulled after disposal, so a repeated call does not dispose the same
    /// object twice.
    /// </summary>
    public static void Shutdown()
    {
        try { ServiceContainer.Instance.Resolve<GrasshopperCatalogPrebuilder>().Stop(); }
        catch { /* service container may already be torn down */ }
        _instanceRegistry?.Dispose();
        _instanceRegistry = null;
        _localServer?.Dispose();
        _localServer = null;
        _timelineHook?.Dispose();
        _timelineHook = null;
        _timelineAdapter?.Dispose();
        _timelineAdapter = null;
        HeadlessDocCache.ClearAll();
    }

    /// <summary>
    /// Runs on whichever thread raises UndoDetected and returns at once, because the reporting
    /// happens on the thread pool.
    /// </summary>
    private static void OnUndoDetected(System.Collections.Generic.HashSet<System.Guid> conversationIds)
    {
        // Fire-and-forget: report undo to server so agent is informed on next turn
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            // Conversations are reported one after another. An exception from any report ends the
            // loop, and the catch below swallows it, so the IDs after that one are not sent.
            try
            {
                // The client is resolved inside the task, so the container must still be alive
                // when the task runs.
                var client = Core.DI.ServiceContainer.Instance.Resolve<Core.Services.IAlmetecClient>();
                foreach (var convId in conversationIds)
                    await client.ReportUndoAsync(convId);
            }
            catch { /* best-effort — don't block undo */ }
        });
    }

    /// <summary>
    /// Start the local HTTP server that exposes Rhino control endpoints.
    /// </summary>
    private static void StartLocalServer()
    {
        try
        {
            // The preferred port comes from the environment when it parses as an integer. For
            // example, "19000" gives 19000, while an unset or non-numeric value gives 18080.
            var port = Core.Helpers.InvariantNumber.TryParseInt32(
                    System.Environment.GetEnvironmentVariable("ALMETEC_SERVER_PORT"), out var p)
                ? p : 18080;

            // All four come from the singletons registered above, so the server shares state with
            // the agent's tool executor.
            var executor = Core.DI.ServiceContainer.Instance.Resolve<Core.Services.Execution.ICodeExecutor>();
            var executionGate = Core.DI.ServiceContainer.Instance.Resolve<Core.Services.Execution.ExecutionGate>();
            var commandStore = Core.DI.ServiceContainer.Instance.Resolve<Core.Services.ICommandStore>();
            var graphTools = Core.DI.ServiceContainer.Instance.Resolve<Core.Services.Execution.GrasshopperToolDispatcher>();

            // Host-side draft — creates a command draft from a tool call or user request.
            Func<string, string, string, System.Collections.Generic.List<string>, string, string> draftCreate =
                (name, code, interactiveCode, usings, commandId) =>
                {
                    // Each draft gets a fresh conversation state and is saved under that state's
                    // own Id. The returned text is a marker, for example name "Loft" gives
                    // "COMMAND_DRAFT_READY:Loft".
                    var state = Core.Models.CommandConversationState.CreateNew(name);
                    state.Platform = Core.Enums.Platform.Rhino;
                    state.CodePair = new Core.Models.CodePair
                    {
                        ParamCode       = code,
                        InteractiveCode = interactiveCode
                    };
                    // Copies the list so that later changes by the caller do not alter the stored
                    // state. A null usings argument makes this constructor throw.
                    state.CurrentUsings = new System.Collections.Generic.List<string>(usings);
                    // When CodeHistory is null, no version is recorded. Otherwise the first
                    // version gets its own CodePair instance, separate from CodePair.
                    state.CodeHistory?.AddVersion(new Core.Models.CodePair
                    {
                        ParamCode       = code,
                        InteractiveCode = interactiveCode
                    }, usings);
                    // The state is serialized and persisted right away, so the draft exists in the
                    // store before the marker is returned.
                    commandStore.Save(state.Id, state.Serialize());
                    return $"COMMAND_DRAFT_READY:{name}";
                };

            // The bound port is read back from _localServer.Port during registration instead of
            // being assumed equal to the requested port.
            _localServer = Core.Services.Execution.LocalCodeExecutionServer.StartOnAvailablePort(
                port,
                executor,
                log: msg => global::Rhino.RhinoApp.WriteLine(msg),
                clearHandler: () =>
                {
                    // Document access is marshalled to the UI thread. The TaskCompletionSource
                    // lets the server await completion and receive any exception thrown there.
                    var tcs = new System.Threading.Tasks.TaskCompletionSource();
                    global::Rhino.RhinoApp.InvokeOnUiThread(() =>
                    {
                        try
                        {
                            var activeDoc = global::Rhino.RhinoDoc.ActiveDoc;
                            // With no active document, the handler completes successfully without
                            // changing anything.
                            if (activeDoc is not null)
                            {
                                foreach (var obj in activeDoc.Objects)
                                    activeDoc.Objects.Delete(obj, true);
                                // Redrawing after the deletes makes the viewport show the emptied
                                // document.
                                activeDoc.Views.Redraw();
                            }
                            tcs.SetResult();
                        }
                        catch (Exception ex) { tcs.SetException(ex); }
                    });
                    return tcs.Task;
                },
                gate: executionGate,
                saveCommandHandler: draftCreate,
                10,
                grasshopper: graphTools);

            // The registry is created only when a server object exists, so the advertised port and
            // secret come from a live server.
            if (_localServer is not null)
            {
                _instanceRegistry = new Core.Services.Execution.InstanceRegistry();
                _instanceRegistry.Register("rhino", "8",
                    _localServer.Port, _localServer.Secret);
            }
        }
        catch (Exception ex)
        {
            // The failure is logged instead of rethrown, so the rest of startup is kept and the
            // plugin runs without external control.
            global::Rhino.RhinoApp.WriteLine($"[Almetec] Failed to start local server: {ex.Message}");
        }
    }
}
