// Stand-in for Eto.Forms (not served here): containers and layouts, placing Windows Forms children the Eto way.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Eto.Drawing;
using SD = System.Drawing;
using SWF = System.Windows.Forms;

namespace Eto.Forms
{
    // A control holding others: it measures them and places their native controls when Windows Forms lays it out.
    public abstract class Container : Control
    {
        readonly HashSet<Control> _adopted = new HashSet<Control>();
        bool _arranging;

        internal Container(SWF.Control native) : base(native)
        {
            native.Layout += (s, e) =>
            {
                if (_arranging) return;
                _arranging = true;
                try { Arrange(); }
                finally { _arranging = false; }
            };
        }

        internal abstract void Arrange();

        // Brings the native children in line with Children; newcomers load if this container is loaded.
        internal void SyncChildren()
        {
            var current = new HashSet<Control>(Children.Where(c => c != null));
            foreach (var gone in _adopted.Where(c => !current.Contains(c)).ToList())
            {
                _adopted.Remove(gone);
                if (gone.Parent != this) continue; // already moved into another container
                NativeControl.Controls.Remove(gone.NativeControl);
                gone.Parent = null;
                gone.TriggerUnLoad();
            }
            foreach (var added in current.Where(c => !_adopted.Contains(c)).ToList())
            {
                _adopted.Add(added);
                added.Parent = this;
                NativeControl.Controls.Add(added.NativeControl);
                if (Loaded) added.TriggerLoad();
            }
            UpdateLayout();
        }

        internal static void Place(Control control, int x, int y, int width, int height)
        {
            if (control == null) return;
            control.NativeControl.SetBounds(x, y, Math.Max(0, width), Math.Max(0, height));
            if (control is Container) control.NativeControl.PerformLayout();
        }
    }

    public class Panel : Container
    {
        Control _content;
        Padding _padding;

        public Panel() : this(new SWF.Panel()) { }

        internal Panel(SWF.Control native) : base(native) { }

        public Control Content
        {
            get => _content;
            set { if (_content != value) { _content = value; SyncChildren(); } }
        }

        public Padding Padding
        {
            get => _padding;
            set { _padding = value; UpdateLayout(); }
        }

        internal override IEnumerable<Control> Children => _content == null ? Enumerable.Empty<Control>() : new[] { _content };

        internal override Size MeasureNatural()
        {
            var content = _content?.Measure() ?? new Size();
            var area = NativeControl.DisplayRectangle; // a group box's frame or a form's border lies outside it
            return new Size(content.Width + _padding.Horizontal + NativeControl.Width - area.Width,
                content.Height + _padding.Vertical + NativeControl.Height - area.Height);
        }

        internal override void Arrange()
        {
            var area = NativeControl.DisplayRectangle;
            Place(_content, area.X + _padding.Left, area.Y + _padding.Top, area.Width - _padding.Horizontal, area.Height - _padding.Vertical);
        }
    }

    public class GroupBox : Panel
    {
        public GroupBox() : base(new SWF.GroupBox()) { }

        public string Text
        {
            get => NativeControl.Text;
            set { NativeControl.Text = value; UpdateLayout(); }
        }
    }

    public class Scrollable : Panel
    {
        BorderType _border = BorderType.Bezel;

        public Scrollable() : base(new SWF.Panel { BorderStyle = SWF.BorderStyle.Fixed3D }) { }

        SWF.Panel Native => (SWF.Panel)NativeControl;

        public bool ExpandContentWidth { get; set; } = true;
        public bool ExpandContentHeight { get; set; } = true;

        public BorderType Border
        {
            get => _border;
            set
            {
                _border = value;
                Native.BorderStyle = value == BorderType.None ? SWF.BorderStyle.None : value == BorderType.Line ? SWF.BorderStyle.FixedSingle : SWF.BorderStyle.Fixed3D;
                UpdateLayout();
            }
        }

        internal override Size MeasureNatural()
        {
            var content = Content?.Measure() ?? new Size();
            return new Size(content.Width + Padding.Horizontal + Native.Width - Native.ClientSize.Width,
                content.Height + Padding.Vertical + Native.Height - Native.ClientSize.Height);
        }

        // The content keeps at least its own size (scrolling if need be) and fills the view where asked to.
        internal override void Arrange()
        {
            if (Content == null) return;
            var content = Content.Measure();
            int width = content.Width + Padding.Horizontal, height = content.Height + Padding.Vertical;
            int frame = _border == BorderType.None ? 0 : _border == BorderType.Line ? 2 : 4;
            bool scroll = width > Native.Width - frame || height > Native.Height - frame;
            if (!scroll && Native.AutoScroll) // Mono keeps scroll bars shown unless told
                Native.HorizontalScroll.Visible = Native.VerticalScroll.Visible = false;
            Native.AutoScroll = scroll;
            var client = Native.ClientSize;
            if (ExpandContentWidth) width = Math.Max(width, client.Width);
            if (ExpandContentHeight) height = Math.Max(height, client.Height);
            if (scroll) Native.AutoScrollMinSize = new SD.Size(width, height);
            var origin = scroll ? Native.AutoScrollPosition : SD.Point.Empty;
            Place(Content, origin.X + Padding.Left, origin.Y + Padding.Top, width - Padding.Horizontal, height - Padding.Vertical);
        }
    }

    // A header with an arrow to click; the content below shows only while expanded.
    public class Expander : Panel
    {
        const int ArrowSize = 16, Gap = 4;
        readonly SWF.Panel _arrow = new SWF.Panel { Size = new SD.Size(ArrowSize, ArrowSize), Cursor = SWF.Cursors.Hand };
        Control _header;
        bool _expanded;

        public Expander()
        {
            NativeControl.Controls.Add(_arrow);
            _arrow.Click += (s, e) => Expanded = !Expanded;
            _arrow.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SD.Drawing2D.SmoothingMode.AntiAlias;
                var points = _expanded
                    ? new[] { new SD.PointF(3, 5), new SD.PointF(13, 5), new SD.PointF(8, 11) }
                    : new[] { new SD.PointF(5, 3), new SD.PointF(11, 8), new SD.PointF(5, 13) };
                using (var brush = new SD.SolidBrush(SD.SystemColors.ControlText)) e.Graphics.FillPolygon(brush, points);
            };
        }

        public Control Header
        {
            get => _header;
            set
            {
                if (_header != null) _header.NativeControl.Click -= ToggleFromHeader;
                _header = value;
                if (_header != null) _header.NativeControl.Click += ToggleFromHeader;
                SyncChildren();
            }
        }

        public bool Expanded
        {
            get => _expanded;
            set { _expanded = value; _arrow.Invalidate(); UpdateLayout(); }
        }

        void ToggleFromHeader(object sender, EventArgs e) => Expanded = !Expanded;

        internal override IEnumerable<Control> Children => new[] { _header, Content }.Where(c => c != null);

        Size HeaderSize()
        {
            var header = _header?.Measure() ?? new Size();
            return new Size(ArrowSize + Gap + header.Width, Math.Max(ArrowSize, header.Height));
        }

        internal override Size MeasureNatural()
        {
            var header = HeaderSize();
            if (!_expanded || Content == null) return header;
            var content = Content.Measure();
            return new Size(Math.Max(header.Width, content.Width + Padding.Horizontal), header.Height + Gap + content.Height + Padding.Vertical);
        }

        internal override void Arrange()
        {
            var area = NativeControl.ClientRectangle;
            int headerHeight = HeaderSize().Height;
            _arrow.Location = new SD.Point(0, (headerHeight - ArrowSize) / 2);
            Place(_header, ArrowSize + Gap, 0, area.Width - ArrowSize - Gap, headerHeight);
            if (Content == null) return;
            Content.NativeControl.Visible = _expanded && Content.Visible;
            int top = headerHeight + Gap + Padding.Top;
            if (_expanded) Place(Content, Padding.Left, top, area.Width - Padding.Horizontal, area.Height - top - Padding.Bottom);
        }
    }

    public class TableCell
    {
        public TableCell(Control control, bool scaleWidth = false) { Control = control; ScaleWidth = scaleWidth; }

        public Control Control { get; }
        public bool ScaleWidth { get; }

        public static implicit operator TableCell(Control control) => new TableCell(control);
    }

    public class TableRow
    {
        // A missing cell is empty space that takes the spare room.
        public TableRow(params TableCell[] cells) { Cells = (cells ?? new TableCell[0]).Select(c => c ?? new TableCell(null, true)).ToList(); }

        public List<TableCell> Cells { get; }
        public bool ScaleHeight { get; set; }

        public static implicit operator TableRow(Control control) => new TableRow(control);
    }

    public class TableLayout : Container
    {
        Padding _padding;
        Size _spacing;

        public TableLayout() : base(new SWF.Panel())
        {
            Rows = new ChangeCollection<TableRow>(SyncChildren);
        }

        public Collection<TableRow> Rows { get; }

        public Padding Padding
        {
            get => _padding;
            set { _padding = value; UpdateLayout(); }
        }

        public Size Spacing
        {
            get => _spacing;
            set { _spacing = value; UpdateLayout(); }
        }

        internal override IEnumerable<Control> Children => Rows.Where(r => r != null).SelectMany(r => r.Cells).Select(c => c.Control).Where(c => c != null);

        // Preferred column widths and row heights, and which of them scale; a missing row scales.
        void Measure(out int[] widths, out bool[] scaleColumns, out int[] heights, out bool[] scaleRows)
        {
            int columns = Rows.Select(r => r?.Cells.Count ?? 0).DefaultIfEmpty(0).Max();
            widths = new int[columns];
            scaleColumns = new bool[columns];
            heights = new int[Rows.Count];
            scaleRows = new bool[Rows.Count];
            for (int r = 0; r < Rows.Count; r++)
            {
                var row = Rows[r];
                scaleRows[r] = row == null || row.ScaleHeight;
                if (row == null) continue;
                for (int c = 0; c < row.Cells.Count; c++)
                {
                    var cell = row.Cells[c];
                    scaleColumns[c] |= cell.ScaleWidth;
                    var size = cell.Control?.Measure() ?? new Size();
                    widths[c] = Math.Max(widths[c], size.Width);
                    heights[r] = Math.Max(heights[r], size.Height);
                }
            }
        }

        // Fixed slots keep their preferred size; scaling ones (the last one if none is marked) share the rest evenly.
        static int[] Distribute(int[] preferred, bool[] scale, int available)
        {
            var sizes = (int[])preferred.Clone();
            if (sizes.Length == 0) return sizes;
            var scaled = Enumerable.Range(0, sizes.Length).Where(i => scale[i]).ToList();
            if (scaled.Count == 0) scaled.Add(sizes.Length - 1);
            int spare = Math.Max(0, available - sizes.Where((s, i) => !scaled.Contains(i)).Sum());
            for (int k = 0; k < scaled.Count; k++)
                sizes[scaled[k]] = spare / scaled.Count + (k == scaled.Count - 1 ? spare % scaled.Count : 0);
            return sizes;
        }

        internal override Size MeasureNatural()
        {
            Measure(out var widths, out _, out var heights, out _);
            return new Size(widths.Sum() + Math.Max(0, widths.Length - 1) * _spacing.Width + _padding.Horizontal,
                heights.Sum() + Math.Max(0, heights.Length - 1) * _spacing.Height + _padding.Vertical);
        }

        internal override void Arrange()
        {
            Measure(out var preferredWidths, out var scaleColumns, out var preferredHeights, out var scaleRows);
            var area = NativeControl.ClientRectangle;
            var widths = Distribute(preferredWidths, scaleColumns, area.Width - _padding.Horizontal - Math.Max(0, preferredWidths.Length - 1) * _spacing.Width);
            var heights = Distribute(preferredHeights, scaleRows, area.Height - _padding.Vertical - Math.Max(0, preferredHeights.Length - 1) * _spacing.Height);
            int y = _padding.Top;
            for (int r = 0; r < Rows.Count; r++)
            {
                int x = _padding.Left;
                var cells = Rows[r]?.Cells ?? new List<TableCell>();
                for (int c = 0; c < widths.Length; c++)
                {
                    if (c < cells.Count) Place(cells[c].Control, x, y, widths[c], heights[r]);
                    x += widths[c] + _spacing.Width;
                }
                y += heights[r] + _spacing.Height;
            }
        }
    }

    public class StackLayoutItem
    {
        public StackLayoutItem(Control control, HorizontalAlignment? horizontalAlignment = null, bool expand = false)
        {
            Control = control;
            HorizontalAlignment = horizontalAlignment;
            Expand = expand;
        }

        public Control Control { get; }
        public HorizontalAlignment? HorizontalAlignment { get; }
        public bool Expand { get; }

        public static implicit operator StackLayoutItem(Control control) => new StackLayoutItem(control);
    }

    // Items one after another at their own size; expanding items share the spare length. Vertical items sit left
    // unless they say otherwise, horizontal ones at the top.
    public class StackLayout : Container
    {
        Orientation _orientation = Orientation.Vertical;
        int _spacing;
        Padding _padding;

        public StackLayout() : base(new SWF.Panel())
        {
            Items = new ChangeCollection<StackLayoutItem>(SyncChildren);
        }

        public Collection<StackLayoutItem> Items { get; }

        public Orientation Orientation
        {
            get => _orientation;
            set { _orientation = value; UpdateLayout(); }
        }

        public int Spacing
        {
            get => _spacing;
            set { _spacing = value; UpdateLayout(); }
        }

        public Padding Padding
        {
            get => _padding;
            set { _padding = value; UpdateLayout(); }
        }

        internal override IEnumerable<Control> Children => Items.Where(i => i?.Control != null).Select(i => i.Control);

        bool Vertical => _orientation == Orientation.Vertical;

        // Length along the stack and breadth across it.
        (int Length, int Breadth) Extent(StackLayoutItem item)
        {
            var size = item?.Control?.Measure() ?? new Size();
            return Vertical ? (size.Height, size.Width) : (size.Width, size.Height);
        }

        internal override Size MeasureNatural()
        {
            var extents = Items.Select(Extent).ToList();
            int length = extents.Sum(e => e.Length) + Math.Max(0, extents.Count - 1) * _spacing;
            int breadth = extents.Select(e => e.Breadth).DefaultIfEmpty(0).Max();
            return Vertical ? new Size(breadth + _padding.Horizontal, length + _padding.Vertical) : new Size(length + _padding.Horizontal, breadth + _padding.Vertical);
        }

        internal override void Arrange()
        {
            var area = NativeControl.ClientRectangle;
            int totalLength = (Vertical ? area.Height - _padding.Vertical : area.Width - _padding.Horizontal) - Math.Max(0, Items.Count - 1) * _spacing;
            int breadth = Vertical ? area.Width - _padding.Horizontal : area.Height - _padding.Vertical;
            var extents = Items.Select(Extent).ToList();
            int expanding = Items.Count(i => i != null && i.Expand);
            int spare = Math.Max(0, totalLength - extents.Sum(e => e.Length));
            int position = Vertical ? _padding.Top : _padding.Left;
            for (int i = 0; i < Items.Count; i++)
            {
                var item = Items[i];
                int length = extents[i].Length + (item != null && item.Expand ? spare / expanding : 0);
                // Horizontal stacks always put each item at the top, no taller than its own
                // measured height, in this stub. Eto's StackLayoutItem also has a vertical
                // alignment, and its StackLayout has a VerticalContentAlignment property, so Eto
                // can center, bottom-align or stretch these items.
                if (Vertical)
                {
                    // Items that give no alignment always sit at the left in this stub; Eto's
                    // StackLayout has a HorizontalContentAlignment property that sets this default
                    // for the whole layout.
                    var align = item?.HorizontalAlignment ?? HorizontalAlignment.Left;
                    int width = align == HorizontalAlignment.Stretch ? breadth : Math.Min(breadth, extents[i].Breadth);
                    int x = align == HorizontalAlignment.Right ? breadth - width : align == HorizontalAlignment.Center ? (breadth - width) / 2 : 0;
                    Place(item?.Control, _padding.Left + x, position, width, length);
                }
                else
                    Place(item?.Control, position, _padding.Top, length, Math.Min(breadth, extents[i].Breadth));
                position += length + _spacing;
            }
        }
    }
}
