// Stand-in for Grasshopper (Rhino's visual programming host): the canvas, which draws the active
// document (objects, wires, values, message colours) into PNG tiles and into the editor window,
// and the Rhino plug-in with its script interface.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino.PlugIns;

[assembly: System.Runtime.InteropServices.Guid("b45a29b1-4343-4035-989e-044e8580d9cf")]

namespace Grasshopper.GUI.Canvas
{
    public class GH_Canvas
    {
        GH_Document? _document;

        // A document put on the canvas is solved and shown.
        public GH_Document? Document
        {
            get => _document;
            set
            {
                _document = value;
                value?.NewSolution(false);
                Instances.RedrawCanvas();
            }
        }

        public sealed class GH_ImageSettings(string folder, string fileName, string extension)
        {
            public string Folder { get; } = folder;
            public string FileName { get; } = fileName;
            public string Extension { get; } = extension;
        }

        // Draws the region (canvas units at zoom 1) as a row-major grid of square tiles of a fixed
        // side; the out value is the size of the whole image.
        public List<string> GenerateHiResImage(Rectangle region, GH_ImageSettings settings, out Size size)
        {
            size = region.Size;
            var files = new List<string>();
            if (Document is null || region.Width <= 0 || region.Height <= 0) return files;
            int side = 2048, columns = (region.Width + side - 1) / side, rows = (region.Height + side - 1) / side;
            for (var r = 0; r < rows; r++)
                for (var c = 0; c < columns; c++)
                {
                    var tile = new Rectangle(region.X + c * side, region.Y + r * side,
                        Math.Min(side, region.Width - c * side), Math.Min(side, region.Height - r * side));
                    using var bitmap = Render(Document, tile);
                    var path = Path.Combine(settings.Folder, $"{settings.FileName}_{files.Count}{settings.Extension}");
                    bitmap.Save(path, ImageFormat.Png);
                    files.Add(path);
                }
            return files;
        }

        internal static Bitmap Render(GH_Document document, Rectangle view)
        {
            var bitmap = new Bitmap(view.Width, view.Height);
            using var g = Graphics.FromImage(bitmap);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.FromArgb(212, 212, 212));
            g.TranslateTransform(-view.X, -view.Y);
            using var font = new Font(FontFamily.GenericSansSerif, 8f);
            using var wire = new Pen(Color.FromArgb(70, 70, 70), 1.5f);
            using var centred = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            using var right = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
            using var left = new StringFormat { LineAlignment = StringAlignment.Center };
            using var topLeft = new StringFormat();

            foreach (var obj in document.Objects)
                foreach (var input in GH_Document.Inputs(obj))
                    foreach (var source in input.Sources)
                    {
                        PointF a = Port(source, false), b = Port(input, true);
                        var bend = Math.Max(20f, Math.Abs(b.X - a.X) / 2);
                        g.DrawBezier(wire, a, new PointF(a.X + bend, a.Y), new PointF(b.X - bend, b.Y), b);
                    }

            foreach (var obj in document.Objects.OfType<GH_ActiveObject>())
            {
                if (obj.Attributes is not { } attributes) continue;
                var box = attributes.Bounds;
                using var fill = new SolidBrush(obj.RuntimeMessageLevel switch
                {
                    GH_RuntimeMessageLevel.Error => Color.FromArgb(200, 80, 70),
                    GH_RuntimeMessageLevel.Warning => Color.FromArgb(240, 160, 60),
                    _ => obj is GH_Panel ? Color.FromArgb(255, 250, 205) : Color.FromArgb(185, 185, 185),
                });
                g.FillRectangle(fill, box);
                g.DrawRectangle(Pens.Black, box.X, box.Y, box.Width, box.Height);
                if (obj is IGH_Component component)
                {
                    g.DrawString(obj.DisplayText, font, Brushes.Black, box, centred);
                    foreach (var p in component.Params.Input) g.DrawString(p.NickName, font, Brushes.Black, Port(p, true) + new SizeF(3, 0), left);
                    foreach (var p in component.Params.Output) g.DrawString(p.NickName, font, Brushes.Black, Port(p, false) - new SizeF(3, 0), right);
                }
                else
                {
                    g.DrawString(obj.DisplayText, font, Brushes.Black, box, obj is GH_Panel ? topLeft : centred);
                }
            }
            return bitmap;
        }

        // Where a wire meets a parameter: a component's port on its left (input) or right (output) edge, or a
        // free parameter's edge.
        static PointF Port(IGH_Param param, bool input)
        {
            var owner = ((GH_ParamBase)param).Top;
            var box = owner.Attributes?.Bounds ?? RectangleF.Empty;
            var side = owner is IGH_Component c ? (input ? c.Params.Input : c.Params.Output) : new List<IGH_Param> { param };
            var y = box.Top + box.Height * (side.IndexOf(param) + 0.5f) / side.Count;
            return new PointF(input ? box.Left : box.Right, y);
        }

        static Eto.Forms.Form? _editor;
        static bool _editorShown;
        internal static bool EditorVisible => _editorShown;

        // Opens the editor window when an Eto application runs; without one the editor is only marked shown.
        internal static void ShowEditor()
        {
            _editorShown = true;
            if (Eto.Forms.Application.Instance is null) return;
            if (_editor is null)
            {
                _editor = new Eto.Forms.Form { Title = "Grasshopper", ClientSize = new Eto.Drawing.Size(900, 600), Content = new Eto.Forms.ImageView() };
                _editor.Closed += (_, _) => { _editor = null; _editorShown = false; };
            }
            _editor.Show();
            RefreshEditor();
        }

        internal static void HideEditor()
        {
            _editorShown = false;
            _editor?.Close();
        }

        internal static void RefreshEditor()
        {
            if (_editor?.Content is not Eto.Forms.ImageView view) return;
            var document = Instances.ActiveCanvas?.Document;
            var box = document is null ? Rectangle.Empty : Rectangle.Round(RectangleF.Inflate(document.BoundingBox(false), 20, 20));
            if (document is null || box.Width <= 0 || box.Height <= 0)
            {
                view.Image = null;
                return;
            }
            using var bitmap = Render(document, box);
            using var png = new MemoryStream();
            bitmap.Save(png, ImageFormat.Png);
            png.Position = 0;
            view.Image = new Eto.Drawing.Bitmap(png);
        }
    }
}

namespace Grasshopper.Plugin
{
    public class GH_RhinoScriptInterface
    {
        internal GH_RhinoScriptInterface() { }
        public void ShowEditor() => GH_Canvas.ShowEditor();
        public void HideEditor() => GH_Canvas.HideEditor();
        public bool IsEditorVisible() => GH_Canvas.EditorVisible;
    }

    // The host loads this like any plug-in (PlugIn.LoadPlugIn); loading makes the component server and the
    // canvas with an empty document.
    public sealed class GrasshopperPlugIn : PlugIn
    {
        readonly GH_RhinoScriptInterface _script = new();
        public override object? GetPlugInObject() => _script;

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            _ = Instances.ComponentServer;
            var canvas = Instances.ActiveCanvas ??= new GH_Canvas();
            canvas.Document ??= Instances.DocumentServer.AddNewDocument();
            return LoadReturnCode.Success;
        }
    }
}
