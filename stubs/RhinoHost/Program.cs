// Stand-in for the Rhino host program (Rhino itself is not rebuilt). It does the host's part and no
// more: starts an Eto application on Gtk, makes an active document, loads the plug-ins as Rhino
// would (their PlugIn subclass, load hook and commands), reads typed lines from standard input as
// Rhino's command line, shows the panels the plug-in opens in windows, and calls the shutdown
// hooks when input ends. Besides commands and aliases it knows two host lines: `Panel <caption>`
// opens a registered panel by its name as Rhino's panel menu does, and `Save [file]` writes the
// document (in the stand-in's file format) to the file it was opened from or to the one named. A
// file given as the first argument is opened at start. The plug-in asks for the
// Windows font Consolas; the host names a Linux monospace font so (fontconfig, before Gtk starts).
using System.Collections.Concurrent;
using System.Reflection;
using Eto.Forms;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;

var fontConfig = Path.Combine(Path.GetTempPath(), "rhinohost-fonts");
Directory.CreateDirectory(fontConfig);
File.WriteAllText(Path.Combine(fontConfig, "fonts.conf"), $$"""
    <?xml version="1.0"?>
    <fontconfig>
      <dir>/usr/share/fonts</dir>
      <cachedir>{{fontConfig}}</cachedir>
      <include ignore_missing="yes">/etc/fonts/conf.d</include>
      <match target="scan">
        <test name="family"><string>DejaVu Sans Mono</string></test>
        <edit name="family" mode="prepend"><string>Consolas</string></edit>
      </match>
    </fontconfig>
    """);
setenv("FONTCONFIG_FILE", Path.Combine(fontConfig, "fonts.conf"), 1);

var app = new Application(Eto.Platforms.Gtk);
if (args.FirstOrDefault() is { } file && File.Exists(file))
    RhinoDoc.Open(file, out _);
else
    RhinoDoc.Create(null);

var lines = new BlockingCollection<string>();
RhinoApp.CommandLineInput = () => lines.TryTake(out var line, Timeout.Infinite) ? line : null;

var windows = new Dictionary<Type, Form>();
Panels.PanelOpened += (type, caption) =>
{
    var form = new Form { Title = caption, ClientSize = new Eto.Drawing.Size(480, 720), Content = (Control)Activator.CreateInstance(type)! };
    form.Closed += (_, _) =>
    {
        // A closed panel is disposed, so its own Dispose unhooks it from the plug-in's services.
        form.Content.Dispose();
        windows.Remove(type);
        Panels.ClosePanel(type.GUID);
    };
    windows[type] = form;
    form.Show();
};
Panels.PanelClosed += type =>
{
    if (windows.Remove(type, out var form))
        form.Close();
};

foreach (var name in new[] { "Grasshopper", "Almetec.Rhino" })
{
    var assembly = Assembly.Load(name);
    foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(PlugIn)) && !t.IsAbstract))
    {
        if (PlugIn.LoadPlugIn((PlugIn)Activator.CreateInstance(type)!, out var error) != LoadReturnCode.Success)
            RhinoApp.WriteLine($"Plug-in {type.Name} failed to load: {error}");
    }
}

new Thread(() =>
{
    while (Console.In.ReadLine() is { } line)
        lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

app.Initialized += (_, _) => new Thread(() =>
{
    RhinoApp.WriteLine("Command: ");
    foreach (var line in lines.GetConsumingEnumerable())
    {
        app.Invoke(() => Run(line));
        RhinoApp.WriteLine("Command: ");
    }
    app.Invoke(() =>
    {
        PlugIn.ShutdownAll();
        app.Quit();
    });
}) { IsBackground = true }.Start();

app.Run();

void Run(string line)
{
    var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 2 && words[0] == "Panel")
    {
        var id = Panels.FindPanelId(words[1].Trim());
        if (id == Guid.Empty)
            RhinoApp.WriteLine($"No panel named {words[1]}");
        else
            Panels.OpenPanel(id);
        return;
    }
    if (words.Length > 0 && words[0] == "Save")
    {
        var target = words.Length == 2 ? words[1].Trim() : RhinoDoc.ActiveDoc!.Path ?? args.FirstOrDefault();
        var saved = target != null && RhinoDoc.ActiveDoc!.Write3dmFile(target, new Rhino.FileIO.FileWriteOptions { UpdateDocumentPath = true });
        RhinoApp.WriteLine(saved ? $"Saved {target}" : "Save needs a file name: Save <file>");
        return;
    }
    if (words.Length > 0)
        RhinoApp.RunScript(line, true);
}

[System.Runtime.InteropServices.DllImport("libc")]
static extern int setenv(string name, string value, int overwrite);
