// Stand-in for the Rhino host's SDK (RhinoCommon): views, viewports, layouts and display modes.
// No renderer: a capture is a plain bitmap of the asked size.
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Rhino.Display
{
    public enum DefinedViewportProjection { None, Top, Bottom, Left, Right, Front, Back, Perspective, TwoPointPerspective }
    public enum BackgroundStyle { SolidColor, WallpaperImage, Gradient, Environment }

    public class RhinoViewport
    {
        internal ViewportInfo Info = new();
        Guid _displayModeId = DisplayModeDescription.WireframeId;
        public RhinoViewport() { Id = Guid.NewGuid(); }
        public Guid Id { get; private set; }
        public string Name { get; set; } = "";
        public Size Size
        {
            get => new(Info.Width, Info.Height);
            set { Info.Width = value.Width; Info.Height = value.Height; }
        }
        public bool IsParallelProjection => Info.IsParallelProjection;
        public bool IsPerspectiveProjection => Info.IsPerspectiveProjection;
        public Point3d CameraLocation => Info.CameraLocation;
        public Point3d CameraTarget => Info.TargetPoint;
        public Vector3d CameraDirection => Info.CameraDirection;
        public Vector3d CameraUp => Info.CameraUp;
        public double Camera35mmLensLength { get => Info.Camera35mmLensLength; set => Info.Camera35mmLensLength = value; }
        public DisplayModeDescription? DisplayMode
        {
            get => DisplayModeDescription.GetDisplayMode(_displayModeId);
            set { if (value != null) _displayModeId = value.Id; }
        }
        public bool SetViewProjection(ViewportInfo projection, bool updateTargetLocation)
        {
            var keep = (Info.Width, Info.Height);
            Info = Ser.Clone(projection);
            (Info.Width, Info.Height) = keep;
            return true;
        }
        public void SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
        {
            Info.TargetPoint = targetLocation;
            Info.CameraLocation = cameraLocation;
            Info.CameraDirection = targetLocation - cameraLocation;
        }
        /// <summary>
        /// Here updateConstructionPlane is ignored and the camera is simply set 100 units back from
        /// the current target along the chosen direction. In RhinoCommon, passing true also lines
        /// up the viewport's construction plane with the new projection.
        /// </summary>
        public bool SetProjection(DefinedViewportProjection projection, string? viewName, bool updateConstructionPlane)
        {
            var (dir, up) = projection switch
            {
                DefinedViewportProjection.Bottom => (Vector3d.ZAxis, Vector3d.YAxis),
                DefinedViewportProjection.Front => (Vector3d.YAxis, Vector3d.ZAxis),
                DefinedViewportProjection.Back => (-Vector3d.YAxis, Vector3d.ZAxis),
                DefinedViewportProjection.Left => (Vector3d.XAxis, Vector3d.ZAxis),
                DefinedViewportProjection.Right => (-Vector3d.XAxis, Vector3d.ZAxis),
                DefinedViewportProjection.Perspective or DefinedViewportProjection.TwoPointPerspective => (new Vector3d(-1, 1, -1), Vector3d.ZAxis),
                _ => (-Vector3d.ZAxis, Vector3d.YAxis),
            };
            Info.CameraDirection = dir;
            Info.CameraUp = up;
            Info.CameraLocation = Info.TargetPoint - dir * 100;
            Info.IsPerspectiveProjection = projection is DefinedViewportProjection.Perspective or DefinedViewportProjection.TwoPointPerspective;
            Info.IsTwoPointPerspectiveProjection = projection == DefinedViewportProjection.TwoPointPerspective;
            Info.IsParallelProjection = !Info.IsPerspectiveProjection;
            if (viewName != null) Name = viewName;
            return true;
        }
        /// <summary>
        /// This does nothing and returns true. In RhinoCommon it moves the camera so that the
        /// visible objects fit the viewport.
        /// </summary>
        public bool ZoomExtents() => true;
    }

    public class RhinoView
    {
        internal RhinoViewport Main = new();
        public RhinoViewport MainViewport => Main;
        public virtual RhinoViewport ActiveViewport => Main;
        public Guid ActiveViewportID => ActiveViewport.Id;
        public string MainViewportName => Main.Name;
        public Size ClientSize => Main.Size;
        /// <summary>
        /// The body is empty here, while RhinoCommon repaints the view.
        /// </summary>
        public void Redraw() { }
        public Bitmap? CaptureToBitmap() => CaptureToBitmap(Main.Size);
        public Bitmap? CaptureToBitmap(Size size)
        {
            if (size.Width <= 0 || size.Height <= 0) return null;
            var bmp = new Bitmap(size.Width, size.Height);
            using var g = Graphics.FromImage(bmp);
            g.Clear(Color.FromArgb(190, 190, 190));
            return bmp;
        }
    }

    public class RhinoPageView : RhinoView
    {
        [NonSerialized] internal RhinoDoc? Doc;
        internal RhinoPageView() { Main.Info.Width = 1100; Main.Info.Height = 850; }
        public string PageName { get; set; } = "";
        public int PageNumber { get; set; }
        public double PageWidth { get; set; }
        public double PageHeight { get; set; }
        public DetailViewObject? AddDetailView(string title, Point2d corner0, Point2d corner1, DefinedViewportProjection initialProjection)
        {
            if (Doc is null) return null;
            var geometry = new DetailView { Corner0 = new(corner0.X, corner0.Y, 0), Corner1 = new(corner1.X, corner1.Y, 0) };
            var id = Doc.Objects.Add(geometry, new ObjectAttributes { Name = title, Space = ActiveSpace.PageSpace, ViewportId = Main.Id, LayerIndex = Doc.S.CurrentLayer });
            if (Doc.Objects.FindId(id) is not DetailViewObject detail) return null;
            detail.Vp.SetProjection(initialProjection, title, false);
            return detail;
        }
        public DetailViewObject[] GetDetailViews() =>
            Doc?.S.Objects.OfType<DetailViewObject>().Where(d => d.Attributes.ViewportId == Main.Id).ToArray() ?? Array.Empty<DetailViewObject>();
        public bool Close()
        {
            if (Doc is null || !Doc.S.PageViews.Contains(this)) return false;
            foreach (var d in GetDetailViews()) Doc.Objects.Delete(d, true);
            foreach (var o in Doc.S.Objects.Where(o => o.Attributes.ViewportId == Main.Id).ToList()) Doc.Objects.Delete(o, true);
            return Doc.S.PageViews.Remove(this);
        }
    }

    public class DisplayModeDescription
    {
        internal static readonly Guid WireframeId = new("ec1a4e6d-2e52-4d25-8f61-5b2b9b2a9a01");
        static readonly List<DisplayModeDescription> Modes = new()
        {
            new() { Id = WireframeId, EnglishName = "Wireframe" },
            new() { Id = new("8d3f0c1e-0f0b-4a5a-9a0e-2b4c1d6e7f02"), EnglishName = "Shaded" },
            new() { Id = new("5a6b7c8d-1e2f-4a3b-8c4d-5e6f7a8b9c03"), EnglishName = "Rendered" },
        };
        public Guid Id { get; private set; }
        public string EnglishName { get; set; } = "";
        public string LocalName => EnglishName;
        public bool InMenu { get; set; } = true;
        /// <summary>
        /// Only the three modes seeded in Modes are listed, plus any that were imported. A Rhino
        /// install offers many more built-in modes.
        /// </summary>
        public static DisplayModeDescription[] GetDisplayModes() { lock (Modes) return Modes.ToArray(); }
        public static DisplayModeDescription? GetDisplayMode(Guid id) { lock (Modes) return Modes.FirstOrDefault(m => m.Id == id); }
        public static bool DeleteDisplayMode(Guid id) { lock (Modes) return Modes.RemoveAll(m => m.Id == id) > 0; }
        public static bool ExportToFile(DisplayModeDescription displayMode, string filename)
        {
            // Only the id, name and menu flag are written, and ImportFromFile reads back just
            // those keys. A display mode file exported by Rhino holds the mode's full set of
            // display settings.
            try { File.WriteAllText(filename, $"[DisplayMode\\{displayMode.Id:D}]\nName={displayMode.EnglishName}\nInMenu={displayMode.InMenu}\n"); return true; }
            catch (IOException) { return false; }
        }
        public static Guid ImportFromFile(string filename)
        {
            try
            {
                var lines = File.ReadAllLines(filename);
                if (lines.Length == 0 || !lines[0].StartsWith("[DisplayMode\\") || !Guid.TryParse(lines[0][13..^1], out var id)) return Guid.Empty;
                string Value(string key) => lines.FirstOrDefault(l => l.StartsWith(key + "="))?[(key.Length + 1)..] ?? "";
                lock (Modes)
                {
                    Modes.RemoveAll(m => m.Id == id);
                    Modes.Add(new DisplayModeDescription { Id = id, EnglishName = Value("Name"), InMenu = Value("InMenu") != "False" });
                }
                return id;
            }
            catch (IOException) { return Guid.Empty; }
        }
    }
}
