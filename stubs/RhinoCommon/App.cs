// Stand-in for the Rhino host's SDK (RhinoCommon): the application object, plug-ins, commands,
// command-line input and history, aliases and panels. The host program supplies typed lines through
// RhinoApp.CommandLineInput, runs them with RhinoApp.RunScript and shows panels on Panels' events.
using System.Reflection;
using System.Runtime.InteropServices;
using Rhino.ApplicationSettings;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Rhino
{
    public static class RhinoApp
    {
        static readonly TextWriter Out = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
        internal static readonly Queue<string> Pending = new();

        public static Version Version { get; } = new(8, 0, 0, 0);
        public static Func<string?>? CommandLineInput { get; set; }
        static readonly System.Text.StringBuilder History = new();
        public static string CommandHistoryWindowText { get { lock (Out) return History.ToString(); } }
        public static void Write(string message) { lock (Out) { Out.Write(message); History.Append(message); } }
        public static void WriteLine() => WriteLine("");
        public static void WriteLine(string message) => Write(message + Environment.NewLine);
        public static void WriteLine(string format, params object?[] args) => WriteLine(string.Format(format, args));

        public static bool InvokeRequired => Eto.Forms.Application.Instance is { IsUIThread: false };
        public static void InvokeOnUiThread(Delegate method, params object?[] args)
        {
            void Run() { if (method is Action a) a(); else method.DynamicInvoke(args); }
            if (InvokeRequired) Eto.Forms.Application.Instance.AsyncInvoke(Run); else Run();
        }

        public static object? GetPlugInObject(string pluginName) =>
            PlugIn.Loaded.FirstOrDefault(p => string.Equals(p.Name, pluginName, StringComparison.OrdinalIgnoreCase))?.GetPlugInObject();

        internal static string? ReadLine() => Pending.Count > 0 ? Pending.Dequeue() : CommandLineInput?.Invoke();

        // Runs a command line or macro: "[!][_]Name arg ..."; aliases expand to their macro and the
        // remaining words answer the command's prompts.
        public static bool RunScript(string script, bool echo)
        {
            var words = new List<string>();
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(script, "\"([^\"]*)\"|(\\S+)"))
                words.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
            if (words.Count == 0) return false;
            var name = words[0].TrimStart('!', '_', '-');
            if (name.Length == 0) return words.Count > 1 && RunScript(string.Join(' ', words.Skip(1).Select(Quote)), echo);
            var rest = words.Skip(1).Select(Quote);
            if (CommandAliasList.GetMacro(name) is { } macro) return RunScript(macro + " " + string.Join(' ', rest), echo);
            var cmd = Command.Find(name);
            if (cmd is null) { WriteLine($"Unknown command: {name}"); return false; }
            if (echo) WriteLine("Command: " + cmd.EnglishName);
            foreach (var w in words.Skip(1)) Pending.Enqueue(w);
            var doc = RhinoDoc.ActiveDoc ?? RhinoDoc.Create(null);
            var record = cmd.RecordsUndo ? doc.BeginUndoRecord(cmd.EnglishName) : 0;
            try { cmd.Run(doc, RunMode.Scripted); }
            finally
            {
                if (record != 0) doc.EndUndoRecord(record);
                Pending.Clear();
            }
            return true;
        }

        static string Quote(string w) => w.Contains(' ') ? $"\"{w}\"" : w;
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { ErrorShowDialog = 0, Success = 1, ErrorNoDialog = -1 }

    public class PlugInInfo
    {
        internal PlugInInfo(PlugIn p) { Name = p.Name; Id = p.Id; IsLoaded = PlugIn.Loaded.Contains(p); }
        public string Name { get; }
        public Guid Id { get; }
        public bool IsLoaded { get; }
    }

    public abstract class PlugIn
    {
        internal static readonly List<PlugIn> Loaded = new();
        public virtual string Name => Assembly.GetName().Name ?? GetType().Name;
        public Guid Id => Assembly.GetCustomAttribute<GuidAttribute>() is { } g ? new Guid(g.Value) : GetType().GUID;
        public Assembly Assembly => GetType().Assembly;
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }
        public virtual object? GetPlugInObject() => null;
        public static PlugInInfo? GetPlugInInfo(Guid pluginId) => Loaded.FirstOrDefault(p => p.Id == pluginId) is { } p ? new PlugInInfo(p) : null;

        // Host side: creates the plug-in assembly's commands, then calls the load hook.
        public static LoadReturnCode LoadPlugIn(PlugIn plugIn, out string errorMessage)
        {
            errorMessage = "";
            foreach (var t in plugIn.Assembly.GetTypes())
                if (typeof(Command).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                    Activator.CreateInstance(t);
            var rc = plugIn.OnLoad(ref errorMessage);
            if (rc == LoadReturnCode.Success) Loaded.Add(plugIn);
            return rc;
        }

        // Host side: calls every loaded plug-in's shutdown hook, last loaded first.
        public static void ShutdownAll()
        {
            for (int i = Loaded.Count - 1; i >= 0; i--) Loaded[i].OnShutdown();
            Loaded.Clear();
        }
    }
}

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4 }
    public enum RunMode { Interactive = 0, Scripted = 1 }

    public class UndoRedoEventArgs : EventArgs
    {
        /// <summary>
        /// Always true in this stub; in RhinoCommon it is true only for the event raised at the end
        /// of an undo.
        /// </summary>
        public bool IsEndUndo => true;
    }

    public abstract class Command
    {
        static readonly List<Command> All = new();
        static Command()
        {
            _ = new BuiltIn("Undo", d => d.Undo() ? Result.Success : Result.Nothing, false);
            _ = new BuiltIn("SelAll", d => Select(d, true), true);
            _ = new BuiltIn("SelNone", d => Select(d, false), true);
        }
        protected Command() { lock (All) All.Add(this); }
        public abstract string EnglishName { get; }
        public virtual string LocalName => EnglishName;
        public virtual Guid Id => GetType().GUID;
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        internal virtual bool RecordsUndo => true;
        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
        internal static Command? Find(string name) { lock (All) return All.LastOrDefault(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// searchForEnglishName is ignored and only English names are matched. RhinoCommon searches
        /// localized names when the flag is false.
        /// </summary>
        public static Guid LookupCommandId(string name, bool searchForEnglishName) => Find(name)?.Id ?? Guid.Empty;
        public static bool IsCommand(string name) => Find(name) != null;

        public static event EventHandler<UndoRedoEventArgs>? UndoRedo;
        internal static void RaiseUndoRedo(RhinoDoc doc) => UndoRedo?.Invoke(doc, new UndoRedoEventArgs());

        static Result Select(RhinoDoc doc, bool on)
        {
            foreach (var o in doc.Objects) o.Select(on && o.IsSelectable());
            return Result.Success;
        }

        sealed class BuiltIn : Command
        {
            readonly string _name;
            readonly Func<RhinoDoc, Result> _run;
            readonly bool _undo;
            internal BuiltIn(string name, Func<RhinoDoc, Result> run, bool undo) { _name = name; _run = run; _undo = undo; }
            public override string EnglishName => _name;
            public override Guid Id => new(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(_name)));
            internal override bool RecordsUndo => _undo;
            protected override Result RunCommand(RhinoDoc doc, RunMode mode) => _run(doc);
        }
    }
}

namespace Rhino.ApplicationSettings
{
    public static class CommandAliasList
    {
        static readonly Dictionary<string, string> A = new(StringComparer.OrdinalIgnoreCase);
        public static int Count { get { lock (A) return A.Count; } }
        public static bool Add(string alias, string macro)
        {
            if (string.IsNullOrWhiteSpace(alias) || alias.Any(char.IsWhiteSpace)) return false;
            lock (A) return A.TryAdd(alias, macro);
        }
        public static bool Delete(string alias) { lock (A) return A.Remove(alias); }
        public static string? GetMacro(string alias) { lock (A) return A.TryGetValue(alias, out var m) ? m : null; }
        public static bool SetMacro(string alias, string macro) { lock (A) { if (!A.ContainsKey(alias)) return false; A[alias] = macro; return true; } }
        public static bool IsAlias(string alias) { lock (A) return A.ContainsKey(alias); }
        public static string[] GetNames() { lock (A) return A.Keys.ToArray(); }
    }
}

namespace Rhino.Input
{
    public enum GetResult { NoResult, Cancel, Nothing, Option, Number, String = 11 }

    public static class RhinoGet
    {
        public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
        {
            var gs = new Custom.GetString();
            gs.SetCommandPrompt(prompt);
            gs.AcceptNothing(acceptNothing);
            var r = gs.Get();
            if (r == GetResult.String) outputString = gs.StringResult();
            return r switch { GetResult.String => Result.Success, GetResult.Nothing => Result.Nothing, _ => Result.Cancel };
        }
    }
}

namespace Rhino.Input.Custom
{
    public class CommandLineOption
    {
        internal CommandLineOption(string name, int index) { EnglishName = name; Index = index; }
        public string EnglishName { get; }
        public string LocalName => EnglishName;
        public int Index { get; }
    }

    public class GetString
    {
        readonly List<string> _options = new();
        string _prompt = "";
        bool _acceptNothing;
        string _result = "";
        CommandLineOption? _option;

        public void SetCommandPrompt(string prompt) => _prompt = prompt;
        public void AcceptNothing(bool enable) => _acceptNothing = enable;
        public int AddOption(string englishOption) { _options.Add(englishOption); return _options.Count; }
        public void ClearCommandOptions() => _options.Clear();
        public CommandLineOption? Option() => _option;
        public string StringResult() => _result;
        public Result CommandResult() => _option != null || _result.Length > 0 ? Result.Success : Result.Cancel;

        public GetResult Get()
        {
            _option = null; _result = "";
            RhinoApp.WriteLine(_options.Count == 0 ? _prompt + ":" : $"{_prompt} ( {string.Join(" ", _options)} ):");
            var line = RhinoApp.ReadLine();
            if (line is null) return GetResult.Cancel;
            line = line.Trim();
            if (line.Length == 0) return _acceptNothing ? GetResult.Nothing : GetResult.Cancel;
            var i = _options.FindIndex(o => string.Equals(o, line, StringComparison.OrdinalIgnoreCase));
            if (i < 0 && _options.Where(o => o.StartsWith(line, StringComparison.OrdinalIgnoreCase)).Take(2).Count() == 1)
                i = _options.FindIndex(o => o.StartsWith(line, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) { _option = new CommandLineOption(_options[i], i + 1); return GetResult.Option; }
            _result = line;
            return GetResult.String;
        }
    }
}

namespace Rhino.UI
{
    public static class Panels
    {
        static readonly Dictionary<Guid, (Type type, string caption)> Registered = new();
        static readonly HashSet<Guid> Open = new();
        public static event Action<Type, string>? PanelOpened;
        public static event Action<Type>? PanelClosed;

        public static void RegisterPanel(PlugIns.PlugIn plugIn, Type panelType, string caption, System.Drawing.Icon? icon)
        {
            // The plug-in and icon arguments are ignored. Rhino uses them to tie the panel to its
            // plug-in and to show the icon on the panel's tab.
            lock (Registered) Registered[panelType.GUID] = (panelType, caption);
        }
        public static void OpenPanel(Guid panelId)
        {
            (Type type, string caption) p;
            lock (Registered) if (!Registered.TryGetValue(panelId, out p) || !Open.Add(panelId)) return;
            PanelOpened?.Invoke(p.type, p.caption);
        }
        public static void ClosePanel(Guid panelId)
        {
            Type t;
            lock (Registered) { if (!Open.Remove(panelId)) return; t = Registered[panelId].type; }
            PanelClosed?.Invoke(t);
        }
        public static bool IsPanelVisible(Guid panelId) { lock (Registered) return Open.Contains(panelId); }
        // Host side: the id of a registered panel by its caption, as the host's panel menu finds it.
        public static Guid FindPanelId(string caption) { lock (Registered) return Registered.FirstOrDefault(p => string.Equals(p.Value.caption, caption, StringComparison.OrdinalIgnoreCase)).Key; }
        public static Guid[] GetOpenPanelIds() { lock (Registered) return Open.ToArray(); }
    }

    public static class ThemeSettings
    {
        public static event EventHandler? ThemeChanged;
        public static void RaiseThemeChanged() => ThemeChanged?.Invoke(null, EventArgs.Empty);
    }
}
