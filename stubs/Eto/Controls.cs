// Stand-in for Eto.Forms (not served here): the common controls and menus, each one Windows Forms control.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;
using Eto.Drawing;
using SD = System.Drawing;
using SWF = System.Windows.Forms;

namespace Eto.Forms
{
    public class CommonControl : Control
    {
        Font _font;

        internal CommonControl(SWF.Control native) : base(native) { }

        public Font Font
        {
            // This getter gives null until Font is set, unlike Eto, which returns the control's
            // current font.
            get => _font;
            set { _font = value; NativeControl.Font = value?.Native; UpdateLayout(); }
        }
    }

    public class TextControl : CommonControl
    {
        Color _textColor;

        internal TextControl(SWF.Control native) : base(native) { }

        public string Text
        {
            get => NativeControl.Text;
            set { NativeControl.Text = value; UpdateLayout(); }
        }

        public Color TextColor
        {
            get => _textColor;
            // TextColor reads back only what was set, and the default value before that, unlike
            // Eto, which reports the control's actual text color.
            set { _textColor = value; NativeControl.ForeColor = value.Native; }
        }
    }

    public class Label : TextControl
    {
        TextAlignment _textAlignment;
        VerticalAlignment _verticalAlignment;

        public Label() : base(new SWF.Label { AutoSize = false, UseMnemonic = false }) { Align(); }

        public TextAlignment TextAlignment
        {
            get => _textAlignment;
            set { _textAlignment = value; Align(); }
        }

        public VerticalAlignment VerticalAlignment
        {
            get => _verticalAlignment;
            set { _verticalAlignment = value; Align(); }
        }

        void Align()
        {
            // ContentAlignment: one bit per position, Left/Center/Right in a nibble for each of Top/Middle/Bottom.
            int row = _verticalAlignment == VerticalAlignment.Center ? 1 : _verticalAlignment == VerticalAlignment.Bottom ? 2 : 0;
            ((SWF.Label)NativeControl).TextAlign = (SD.ContentAlignment)(1 << ((int)_textAlignment + row * 4));
        }

        internal override Size MeasureNatural() => MeasureText(NativeControl, 0, 0);
    }

    public class Button : TextControl
    {
        public Button() : base(new SWF.Button { UseMnemonic = false, UseVisualStyleBackColor = true })
        {
            NativeControl.Click += (s, e) => Click?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<EventArgs> Click;

        internal override Size MeasureNatural()
        {
            var text = MeasureText(NativeControl, 16, 8);
            return new Size(Math.Max(text.Width, 60), Math.Max(text.Height, 24));
        }
    }

    public class LinkButton : TextControl
    {
        public LinkButton() : base(new SWF.LinkLabel { AutoSize = false })
        {
            ((SWF.LinkLabel)NativeControl).LinkClicked += (s, e) => Click?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<EventArgs> Click;

        internal override Size MeasureNatural() => MeasureText(NativeControl, 0, 0);
    }

    public class CheckBox : TextControl
    {
        public CheckBox() : base(new SWF.CheckBox { UseMnemonic = false })
        {
            Native.CheckedChanged += (s, e) => CheckedChanged?.Invoke(this, EventArgs.Empty); // Mono raises no CheckStateChanged when Checked is set
        }

        SWF.CheckBox Native => (SWF.CheckBox)NativeControl;

        public event EventHandler<EventArgs> CheckedChanged;

        public bool? Checked
        {
            get => Native.CheckState == SWF.CheckState.Indeterminate ? (bool?)null : Native.Checked;
            set => Native.CheckState = value == null ? SWF.CheckState.Indeterminate : value.Value ? SWF.CheckState.Checked : SWF.CheckState.Unchecked;
        }

        internal override Size MeasureNatural() => MeasureText(NativeControl, 22, 6);
    }

    public class TextBox : TextControl
    {
        // The hint is a grey label over the empty box (Windows Forms on .NET Framework has no placeholder).
        readonly SWF.Label _placeholder = new SWF.Label { AutoSize = true, Location = new SD.Point(1, 2), ForeColor = SD.SystemColors.GrayText, BackColor = SD.Color.Transparent, Visible = false };

        public TextBox() : base(new SWF.TextBox())
        {
            NativeControl.Controls.Add(_placeholder);
            _placeholder.Click += (s, e) => NativeControl.Focus();
            NativeControl.FontChanged += (s, e) => _placeholder.Font = NativeControl.Font;
            NativeControl.EnabledChanged += (s, e) => ShowPlaceholder();
            NativeControl.TextChanged += (s, e) =>
            {
                ShowPlaceholder();
                TextChanged?.Invoke(this, EventArgs.Empty);
            };
        }

        public event EventHandler<EventArgs> TextChanged;

        public string PlaceholderText
        {
            get => _placeholder.Text;
            set { _placeholder.Text = value; ShowPlaceholder(); }
        }

        void ShowPlaceholder() => _placeholder.Visible = NativeControl.Text.Length == 0 && NativeControl.Enabled && !string.IsNullOrEmpty(_placeholder.Text);

        internal override Size MeasureNatural() => new Size(100, ((SWF.TextBox)NativeControl).PreferredHeight);
    }

    public class TextArea : TextControl
    {
        public TextArea() : base(new SWF.TextBox { Multiline = true, AcceptsReturn = true, WordWrap = true, ScrollBars = SWF.ScrollBars.Vertical }) { }

        SWF.TextBox Native => (SWF.TextBox)NativeControl;

        public bool Wrap
        {
            get => Native.WordWrap;
            set { Native.WordWrap = value; Native.ScrollBars = value ? SWF.ScrollBars.Vertical : SWF.ScrollBars.Both; }
        }

        public int CaretIndex
        {
            get => Native.SelectionStart;
            set { Native.SelectionStart = value; Native.SelectionLength = 0; }
        }

        internal override Size MeasureNatural() => new Size(100, 60);
    }

    public class ListItem
    {
        public string Text { get; set; }
        public string Key { get; set; }
        public override string ToString() => Text;
    }

    // The items of a ListBox or DropDown, kept in the Windows Forms control's own item list.
    public class ListItemCollection
    {
        readonly IList _native;

        /// <summary>
        /// This collection offers only Count, the indexer, Add and Clear, unlike Eto's
        /// ListItemCollection, a full list that also has Insert and Remove.
        /// </summary>
        internal ListItemCollection(IList native) { _native = native; }

        public int Count => _native.Count;
        public ListItem this[int index] => (ListItem)_native[index];
        public void Add(ListItem item) => _native.Add(item);
        public void Clear() => _native.Clear();
    }

    public class ListBox : CommonControl
    {
        public ListBox() : base(new SWF.ListBox { IntegralHeight = false })
        {
            Items = new ListItemCollection(Native.Items);
            Native.SelectedIndexChanged += (s, e) => SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            Native.DoubleClick += (s, e) => Activated?.Invoke(this, EventArgs.Empty);
            Native.KeyDown += (s, e) =>
            {
                if (e.KeyCode != SWF.Keys.Enter) return;
                e.Handled = true;
                Activated?.Invoke(this, EventArgs.Empty);
            };
        }

        SWF.ListBox Native => (SWF.ListBox)NativeControl;

        public event EventHandler<EventArgs> SelectedIndexChanged;
        public event EventHandler<EventArgs> Activated;

        public ListItemCollection Items { get; }

        public int SelectedIndex
        {
            get => Native.SelectedIndex;
            set => Native.SelectedIndex = value;
        }

        internal override Size MeasureNatural() => new Size(100, 80);
    }

    public class DropDown : CommonControl
    {
        public DropDown() : base(new SWF.ComboBox { DropDownStyle = SWF.ComboBoxStyle.DropDownList })
        {
            Items = new ListItemCollection(Native.Items);
            Native.SelectedIndexChanged += (s, e) => SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }

        SWF.ComboBox Native => (SWF.ComboBox)NativeControl;

        public event EventHandler<EventArgs> SelectedIndexChanged;

        public ListItemCollection Items { get; }

        public int SelectedIndex
        {
            get => Native.SelectedIndex;
            set => Native.SelectedIndex = value;
        }

        public object SelectedValue => Native.SelectedItem;

        internal override Size MeasureNatural()
        {
            var widest = Native.Items.Cast<object>().Select(i => SWF.TextRenderer.MeasureText(i.ToString() ?? "", Native.Font).Width).DefaultIfEmpty(40).Max();
            return new Size(widest + 30, Native.PreferredHeight);
        }
    }

    public class NumericStepper : Control
    {
        public NumericStepper() : base(new SWF.NumericUpDown())
        {
            Native.ValueChanged += (s, e) => ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        SWF.NumericUpDown Native => (SWF.NumericUpDown)NativeControl;

        public event EventHandler<EventArgs> ValueChanged;

        public double MinValue
        {
            get => (double)Native.Minimum;
            set => Native.Minimum = (decimal)value;
        }

        public double MaxValue
        {
            get => (double)Native.Maximum;
            set => Native.Maximum = (decimal)value;
        }

        public double Value
        {
            get => (double)Native.Value;
            set => Native.Value = Math.Min(Native.Maximum, Math.Max(Native.Minimum, (decimal)value));
        }

        public int MaximumDecimalPlaces
        {
            get => Native.DecimalPlaces;
            // MaximumDecimalPlaces maps to a fixed DecimalPlaces here, so values always show
            // exactly that many decimals; Eto keeps a separate DecimalPlaces minimum and shows
            // extra digits only up to this maximum.
            set => Native.DecimalPlaces = value;
        }

        internal override Size MeasureNatural() => new Size(80, Native.PreferredHeight);
    }

    public class PaintEventArgs : EventArgs
    {
        internal PaintEventArgs(Graphics graphics) { Graphics = graphics; }
        public Graphics Graphics { get; }
    }

    public class Drawable : Control
    {
        sealed class Surface : SWF.Control
        {
            public Surface()
            {
                SetStyle(SWF.ControlStyles.UserPaint | SWF.ControlStyles.AllPaintingInWmPaint
                    | SWF.ControlStyles.OptimizedDoubleBuffer | SWF.ControlStyles.ResizeRedraw, true);
            }
        }

        public Drawable() : base(new Surface())
        {
            NativeControl.Paint += (s, e) => Paint?.Invoke(this, new PaintEventArgs(new Graphics(e.Graphics)));
        }

        public event EventHandler<PaintEventArgs> Paint;

        public void Invalidate() => NativeControl.Invalidate();
    }

    public class ImageView : Control
    {
        Image _image;

        public ImageView() : base(new SWF.PictureBox { SizeMode = SWF.PictureBoxSizeMode.Zoom }) { }

        public Image Image
        {
            get => _image;
            set { _image = value; ((SWF.PictureBox)NativeControl).Image = value?.Native; UpdateLayout(); }
        }

        internal override Size MeasureNatural() => _image == null ? new Size() : new Size(_image.Width, _image.Height);
    }

    public class ContextMenu
    {
        public ContextMenu()
        {
            Items = new ChangeCollection<MenuItem>(() =>
            {
                Native.Items.Clear();
                foreach (var item in Items) Native.Items.Add(item.Native);
            });
        }

        internal SWF.ContextMenuStrip Native { get; } = new SWF.ContextMenuStrip();

        public Collection<MenuItem> Items { get; }
    }

    public abstract class MenuItem
    {
        internal MenuItem(SWF.ToolStripItem native) { Native = native; }
        internal SWF.ToolStripItem Native { get; }
    }

    public class ButtonMenuItem : MenuItem
    {
        public ButtonMenuItem() : base(new SWF.ToolStripMenuItem())
        {
            Native.Click += (s, e) => Click?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<EventArgs> Click;

        public string Text
        {
            get => Native.Text;
            set => Native.Text = value;
        }
    }

    public class SeparatorMenuItem : MenuItem
    {
        public SeparatorMenuItem() : base(new SWF.ToolStripSeparator()) { }
    }

    // A collection that tells its owner whenever it changes.
    sealed class ChangeCollection<T> : Collection<T>
    {
        readonly Action _changed;

        public ChangeCollection(Action changed) { _changed = changed; }

        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); _changed(); }
        protected override void SetItem(int index, T item) { base.SetItem(index, item); _changed(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); _changed(); }
        protected override void ClearItems() { base.ClearItems(); _changed(); }
    }
}
