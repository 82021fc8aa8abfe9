// Stand-in for Eto.Forms (not served here): the Control base, its events and enums, on Windows Forms.
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using SWF = System.Windows.Forms;

namespace Eto.Forms
{
    [Flags]
    public enum Keys
    {
        // Same values as Windows Forms, so that key data converts by a cast.
        None = 0,
        Enter = 13,
        Shift = 0x10000,
        Control = 0x20000,
        Alt = 0x40000
    }

    [Flags]
    public enum MouseButtons { None = 0, Primary = 1, Alternate = 2, Middle = 4 }

    public enum Orientation { Horizontal, Vertical }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum TextAlignment { Left, Center, Right }
    public enum BorderType { None, Bezel, Line }

    public class KeyEventArgs : EventArgs
    {
        internal KeyEventArgs(Keys keyData) { KeyData = keyData; }
        public Keys KeyData { get; }
        public bool Handled { get; set; }
    }

    public class MouseEventArgs : EventArgs
    {
        internal MouseEventArgs(MouseButtons buttons, Keys modifiers) { Buttons = buttons; Modifiers = modifiers; }
        public MouseButtons Buttons { get; }
        public Keys Modifiers { get; }
    }

    public class Control
    {
        static SWF.ToolTip s_toolTip;
        int _width = -1, _height = -1;
        Size _minimumSize;
        bool _visible = true, _enabled = true;
        string _toolTip;
        Color _backgroundColor;
        ContextMenu _contextMenu;
        SWF.Form _watchedForm;

        internal Control(SWF.Control native)
        {
            NativeControl = native;
            native.KeyDown += (s, e) =>
            {
                var args = new KeyEventArgs((Keys)(int)e.KeyData);
                KeyDown?.Invoke(this, args);
                if (args.Handled) e.Handled = e.SuppressKeyPress = true;
            };
            native.MouseDown += (s, e) =>
            {
                var buttons = e.Button == SWF.MouseButtons.Left ? MouseButtons.Primary
                    : e.Button == SWF.MouseButtons.Right ? MouseButtons.Alternate
                    : e.Button == SWF.MouseButtons.Middle ? MouseButtons.Middle : MouseButtons.None;
                MouseDown?.Invoke(this, new MouseEventArgs(buttons, (Keys)(int)SWF.Control.ModifierKeys));
            };
            native.ParentChanged += (s, e) => WatchForm();
            native.HandleCreated += (s, e) => WatchForm();
        }

        // The Windows Forms control this one is; a host puts it into its own form.
        public SWF.Control NativeControl { get; }

        public event EventHandler<KeyEventArgs> KeyDown;
        public event EventHandler<MouseEventArgs> MouseDown;

        public int Width
        {
            get => NativeControl.Width;
            set { _width = value; NativeControl.Width = value; UpdateLayout(); }
        }

        public int Height
        {
            get => NativeControl.Height;
            set { _height = value; NativeControl.Height = value; UpdateLayout(); }
        }

        public Size Size
        {
            get => new Size(Width, Height);
            set { _width = value.Width; _height = value.Height; NativeControl.Size = value.ToSD(); UpdateLayout(); }
        }

        public Size MinimumSize
        {
            get => _minimumSize;
            set { _minimumSize = value; UpdateLayout(); }
        }

        public bool Visible
        {
            get => _visible;
            set { _visible = value; NativeControl.Visible = value; UpdateLayout(); }
        }

        public bool Enabled
        {
            get => _enabled;
            set { _enabled = value; NativeControl.Enabled = value; }
        }

        public string ToolTip
        {
            get => _toolTip;
            set { _toolTip = value; (s_toolTip ?? (s_toolTip = new SWF.ToolTip())).SetToolTip(NativeControl, value); }
        }

        public Color BackgroundColor
        {
            get => _backgroundColor;
            set
            {
                _backgroundColor = value;
                if (value.Native.A > 0) NativeControl.BackColor = value.Native;
                else
                {
                    NativeControl.ResetBackColor();
                    if (NativeControl is SWF.ButtonBase button) button.UseVisualStyleBackColor = true;
                }
            }
        }

        public ContextMenu ContextMenu
        {
            get => _contextMenu;
            set { _contextMenu = value; NativeControl.ContextMenuStrip = value?.Native; }
        }

        public Window ParentWindow
        {
            get
            {
                for (var c = Parent; c != null; c = c.Parent)
                    if (c is Window window) return window;
                return null;
            }
        }

        public void Focus() => NativeControl.Focus();

        public static implicit operator Control(string text) => new Label { Text = text };

        protected virtual void OnLoadComplete(EventArgs e) { }
        protected virtual void OnUnLoad(EventArgs e) { }

        // The Eto container this control is in; null for the outermost one.
        internal Container Parent { get; set; }
        internal bool Loaded { get; private set; }
        internal virtual IEnumerable<Control> Children => Enumerable.Empty<Control>();

        internal void TriggerLoad()
        {
            if (Loaded) return;
            Loaded = true;
            foreach (var child in Children.ToList()) child.TriggerLoad();
            OnLoadComplete(EventArgs.Empty);
        }

        internal void TriggerUnLoad()
        {
            if (!Loaded) return;
            Loaded = false;
            foreach (var child in Children.ToList()) child.TriggerUnLoad();
            OnUnLoad(EventArgs.Empty);
        }

        // The outermost Eto control loads when the Windows Forms form holding it is shown, and unloads when it closes.
        void WatchForm()
        {
            var form = Parent == null && !(NativeControl is SWF.Form) ? NativeControl.FindForm() : null;
            if (form == _watchedForm) return;
            if (_watchedForm != null)
            {
                _watchedForm.Shown -= OnFormShown;
                _watchedForm.FormClosed -= OnFormClosed;
            }
            _watchedForm = form;
            if (form == null) return;
            form.Shown += OnFormShown;
            form.FormClosed += OnFormClosed;
            if (form.Visible && form.IsHandleCreated) form.BeginInvoke(new Action(TriggerLoad)); // already on screen
        }

        void OnFormShown(object sender, EventArgs e) => TriggerLoad();
        void OnFormClosed(object sender, SWF.FormClosedEventArgs e) => TriggerUnLoad();

        // Layout: the size a control asks for; a set Width or Height wins over its natural size.
        internal Size Measure()
        {
            if (!_visible) return new Size();
            var natural = _width >= 0 && _height >= 0 ? new Size() : MeasureNatural();
            return new Size(Math.Max(_width >= 0 ? _width : natural.Width, _minimumSize.Width),
                Math.Max(_height >= 0 ? _height : natural.Height, _minimumSize.Height));
        }

        internal virtual Size MeasureNatural() => new Size();

        internal static Size MeasureText(SWF.Control native, int extraWidth, int extraHeight)
        {
            var size = SWF.TextRenderer.MeasureText(string.IsNullOrEmpty(native.Text) ? " " : native.Text, native.Font);
            return new Size(size.Width + extraWidth, size.Height + extraHeight);
        }

        // Lays the whole tree out again from the outermost Eto control, once it is on screen.
        internal void UpdateLayout()
        {
            var root = this;
            while (root.Parent != null) root = root.Parent;
            if (root.NativeControl.IsHandleCreated) root.NativeControl.PerformLayout();
        }
    }
}
