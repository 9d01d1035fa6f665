using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using VirindiViewService;

namespace MosswartMassacre.Views
{
    /// <summary>
    /// Base of the plug-in's windows: builds the view from an embedded Decal 3 layout, looks up
    /// its controls by name, and keeps each window's position for the next time it is built.
    /// </summary>
    internal abstract class VVSBaseView : IDisposable
    {
        private static readonly Dictionary<string, Point> SavedPositions = new Dictionary<string, Point>();

        protected readonly PluginCore core;
        protected HudView view;
        private string _resourceName;

        protected VVSBaseView(PluginCore core)
        {
            this.core = core;
        }

        /// <summary>Reads the layout embedded under resourceName and creates the window from it.</summary>
        protected void CreateFromXMLResource(string resourceName, bool useXmlTitle, bool useXmlPosSize)
        {
            _resourceName = resourceName;
            using (Stream stream = typeof(VVSBaseView).Assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    PluginCore.WriteToChat($"[ERROR] View layout not found: {resourceName}");
                    return;
                }
                using (var reader = new StreamReader(stream))
                    view = new VirindiViewService.XMLParsers.Decal3XMLParser().Parse(reader.ReadToEnd());
            }
            if (!useXmlTitle) view.Title = "Mosswart Massacre";
            if (!useXmlPosSize) view.Location = new Point(100, 100);
        }

        protected T GetControl<T>(string name) where T : VirindiViewService.Controls.HudControl
        {
            return view?[name] as T;
        }

        /// <summary>Wires the window's visibility change to View_VisibleChanged.</summary>
        protected void Initialize()
        {
            if (view != null) view.VisibleChanged += View_VisibleChanged;
        }

        protected virtual void View_VisibleChanged(object sender, EventArgs e)
        {
        }

        /// <summary>Puts the window back where it was when this layout was last closed.</summary>
        public void RestoreWindowPosition()
        {
            if (view != null && _resourceName != null && SavedPositions.TryGetValue(_resourceName, out Point p))
                view.Location = p;
        }

        /// <summary>Moves the window back on screen when any part of it lies outside.</summary>
        public void KeepWindowInBounds()
        {
            if (view == null) return;
            Size screen = HudView.ScreenSize;
            int x = Math.Max(0, Math.Min(view.Location.X, screen.Width - view.Size.Width));
            int y = Math.Max(0, Math.Min(view.Location.Y, screen.Height - view.Size.Height));
            view.Location = new Point(x, y);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing || view == null) return;
            if (_resourceName != null) SavedPositions[_resourceName] = view.Location;
            view.VisibleChanged -= View_VisibleChanged;
            view.Dispose();
            view = null;
        }
    }
}
