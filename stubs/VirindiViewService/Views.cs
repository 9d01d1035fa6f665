// Stand-in for Virindi View Service, the in-game window renderer. It draws nothing: it reads a
// Decal 3 view XML into a HudView of named controls that keep their state, and raises Hit and
// Change when a host or a test acts on a control (PerformHit, SetByUser, ...).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Linq;
using VirindiViewService.Controls;

namespace VirindiViewService
{
    public class HudView : IDisposable
    {
        private static readonly List<HudView> _open = new List<HudView>();
        private readonly Dictionary<string, HudControl> _controls;
        private bool _visible;

        /// <summary>The screen the stand-in pretends to draw on.</summary>
        public static Size ScreenSize { get; } = new Size(1920, 1080);

        /// <summary>Windows created and not yet disposed.</summary>
        public static IReadOnlyList<HudView> Open { get { lock (_open) return _open.ToList(); } }

        internal HudView(string title, Rectangle bounds, Dictionary<string, HudControl> controls)
        {
            Title = title;
            Location = bounds.Location;
            Size = bounds.Size;
            _controls = controls;
            lock (_open) _open.Add(this);
        }

        public string Title { get; set; }
        public bool ShowInBar { get; set; }
        public Point Location { get; set; }
        public Size Size { get; set; }
        public bool Disposed { get; private set; }

        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value) return;
                _visible = value;
                VisibleChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler VisibleChanged;

        public HudControl this[string name] => _controls.TryGetValue(name, out var c) ? c : null;

        public void Dispose()
        {
            if (Disposed) return;
            Disposed = true;
            _visible = false;
            lock (_open) _open.Remove(this);
        }
    }
}

namespace VirindiViewService.XMLParsers
{
    /// <summary>Reads Decal 3 view XML: view attributes, then named controls by progid.</summary>
    public class Decal3XMLParser
    {
        public HudView Parse(string xml)
        {
            var root = XDocument.Parse(xml).Root;
            var controls = new Dictionary<string, HudControl>();
            foreach (var e in root.Descendants("control"))
            {
                HudControl c = Create(e);
                string name = (string)e.Attribute("name");
                if (c == null || string.IsNullOrEmpty(name)) continue;
                c.Name = name;
                controls[name] = c;
            }
            var bounds = new Rectangle((int?)root.Attribute("left") ?? 100, (int?)root.Attribute("top") ?? 100,
                (int?)root.Attribute("width") ?? 400, (int?)root.Attribute("height") ?? 300);
            return new HudView((string)root.Attribute("title") ?? "", bounds, controls);
        }

        private static HudControl Create(XElement e)
        {
            string text = (string)e.Attribute("text") ?? "";
            switch (((string)e.Attribute("progid") ?? "").Replace("DecalControls.", ""))
            {
                case "StaticText": return new HudStaticText { Text = text };
                case "PushButton": return new HudButton { Text = text };
                case "CheckBox": return new HudCheckBox { Text = text, Checked = (bool?)e.Attribute("checked") ?? false };
                case "Edit": return new HudTextBox { Text = text };
                case "Choice": return new HudCombo();
                case "Notebook": return new HudTabView(e.Elements("page").Select(p => (string)p.Attribute("label")));
                case "List":
                    return new HudList(e.Elements("column").Select(col => ((string)col.Attribute("progid") ?? "").EndsWith("IconColumn")));
                default: return null;
            }
        }
    }
}
