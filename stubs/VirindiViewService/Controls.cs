// Stand-in for Virindi View Service's controls: each keeps its state; Hit and Change are raised
// only when a host or a test acts on it, as a person's click or typing would.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace VirindiViewService.Controls
{
    public abstract class HudControl
    {
        public string Name { get; internal set; }
    }

    public class HudStaticText : HudControl
    {
        public string Text { get; set; } = "";
        public Color TextColor { get; set; } = Color.White;
    }

    public class HudPictureBox : HudControl
    {
        public int Image { get; set; }
    }

    public class HudButton : HudControl
    {
        public string Text { get; set; } = "";
        public event EventHandler Hit;
        public void PerformHit() => Hit?.Invoke(this, EventArgs.Empty);
    }

    public class HudCheckBox : HudControl
    {
        public string Text { get; set; } = "";
        public bool Checked { get; set; }
        public event EventHandler Change;

        public void SetByUser(bool value)
        {
            Checked = value;
            Change?.Invoke(this, EventArgs.Empty);
        }
    }

    public class HudTextBox : HudControl
    {
        public string Text { get; set; } = "";
        public event EventHandler Change;

        public void SetByUser(string value)
        {
            Text = value;
            Change?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>A drop-down; each item shows as a text control.</summary>
    public class HudCombo : HudControl
    {
        private readonly List<(HudStaticText Item, object Data)> _items = new List<(HudStaticText, object)>();
        public int Count => _items.Count;
        public int Current { get; set; } = -1;
        public HudControl this[int index] => _items[index].Item;
        public event EventHandler Change;

        public void AddItem(string text, object data) => _items.Add((new HudStaticText { Text = text }, data));

        public void Clear()
        {
            _items.Clear();
            Current = -1;
        }

        public void SetByUser(int index)
        {
            Current = index;
            Change?.Invoke(this, EventArgs.Empty);
        }
    }

    public class HudTabView : HudControl
    {
        internal HudTabView(IEnumerable<string> pages) { Pages = pages.ToList(); }
        public IReadOnlyList<string> Pages { get; }
        public int CurrentTab { get; set; }
    }

    /// <summary>A list whose rows hold one cell a column: text, or an icon for icon columns.</summary>
    public class HudList : HudControl
    {
        private readonly List<bool> _iconColumns;
        private readonly List<HudControl[]> _rows = new List<HudControl[]>();

        internal HudList(IEnumerable<bool> iconColumns) { _iconColumns = iconColumns.ToList(); }

        public int RowCount => _rows.Count;
        public HudListRowAccessor this[int row] => new HudListRowAccessor(_rows[row]);

        public HudListRowAccessor AddRow()
        {
            var cells = _iconColumns.Select(icon => icon ? (HudControl)new HudPictureBox() : new HudStaticText()).ToArray();
            _rows.Add(cells);
            return new HudListRowAccessor(cells);
        }

        public void ClearRows() => _rows.Clear();

        public class HudListRowAccessor
        {
            private readonly HudControl[] _cells;
            internal HudListRowAccessor(HudControl[] cells) { _cells = cells; }
            public HudControl this[int column] => _cells[column];
            public int Count => _cells.Length;
        }
    }
}
