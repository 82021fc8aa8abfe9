// Stand-in for Eto.Forms (not served here): windows, dialogs, message boxes and file pickers on Windows Forms.
using System.Collections.ObjectModel;
using System.Linq;
using SWF = System.Windows.Forms;

namespace Eto.Forms
{
    public enum DialogResult { None, Ok, Cancel, Yes, No }
    /// <summary>
    /// Eto also has OKCancel and YesNoCancel buttons and Error and Question types. This stub offers
    /// only two of each.
    /// </summary>
    public enum MessageBoxButtons { OK, YesNo }
    public enum MessageBoxType { Information, Warning }

    // A Windows Forms form; it and its content load when it is shown and unload when it closes.
    public class Window : Panel
    {
        internal Window() : base(new SWF.Form())
        {
            Form.Shown += (s, e) => TriggerLoad();
            Form.FormClosed += (s, e) => TriggerUnLoad();
        }

        internal SWF.Form Form => (SWF.Form)NativeControl;

        public string Title
        {
            get => Form.Text;
            set => Form.Text = value;
        }

        public void Close() => Form.Close();

        public void Dispose() => Form.Dispose();

        internal static SWF.IWin32Window OwnerOf(Control control) => control?.NativeControl.FindForm() ?? SWF.Form.ActiveForm;

        internal static DialogResult ToEto(SWF.DialogResult result)
        {
            switch (result)
            {
                case SWF.DialogResult.OK: return DialogResult.Ok;
                case SWF.DialogResult.Cancel: return DialogResult.Cancel;
                case SWF.DialogResult.Yes: return DialogResult.Yes;
                case SWF.DialogResult.No: return DialogResult.No;
                default: return DialogResult.None;
            }
        }
    }

    public class Dialog : Window
    {
        Button _defaultButton, _abortButton;

        public Dialog()
        {
            Form.MinimizeBox = Form.MaximizeBox = false;
            Form.ShowInTaskbar = false;
            Form.StartPosition = SWF.FormStartPosition.CenterParent;
        }

        public Button DefaultButton
        {
            get => _defaultButton;
            set { _defaultButton = value; Form.AcceptButton = (SWF.IButtonControl)value?.NativeControl; }
        }

        public Button AbortButton
        {
            get => _abortButton;
            set { _abortButton = value; Form.CancelButton = (SWF.IButtonControl)value?.NativeControl; }
        }

        // Opens at the content's size (at least MinimumSize) and returns once the dialog is closed.
        public void ShowModal(Control owner = null)
        {
            var content = Content?.Measure() ?? new Drawing.Size();
            Form.MinimumSize = MinimumSize.ToSD();
            Form.ClientSize = new System.Drawing.Size(content.Width + Padding.Horizontal, content.Height + Padding.Vertical);
            var ownerForm = OwnerOf(owner);
            if (ownerForm != null && ownerForm != Form) Form.ShowDialog(ownerForm);
            else
            {
                Form.StartPosition = SWF.FormStartPosition.CenterScreen;
                Form.ShowDialog();
            }
        }
    }

    public static class MessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxType type) => Show(null, text, caption, buttons, type);

        public static DialogResult Show(Control parent, string text, string caption, MessageBoxButtons buttons, MessageBoxType type)
        {
            var nativeButtons = buttons == MessageBoxButtons.YesNo ? SWF.MessageBoxButtons.YesNo : SWF.MessageBoxButtons.OK;
            var icon = type == MessageBoxType.Warning ? SWF.MessageBoxIcon.Warning : SWF.MessageBoxIcon.Information;
            var owner = Window.OwnerOf(parent);
            return Window.ToEto(owner == null
                ? SWF.MessageBox.Show(text, caption, nativeButtons, icon)
                : SWF.MessageBox.Show(owner, text, caption, nativeButtons, icon));
        }
    }

    public class FileFilter
    {
        public FileFilter(string name, params string[] extensions) { Name = name; Extensions = extensions; }

        public string Name { get; }
        public string[] Extensions { get; }

        internal string ToNative() => Name + "|" + string.Join(";", Extensions.Select(e => "*." + e.TrimStart('*', '.')));
    }

    public class OpenFileDialog
    {
        public string Title { get; set; }
        public string FileName { get; set; }
        public Collection<FileFilter> Filters { get; } = new Collection<FileFilter>();

        public DialogResult ShowDialog(Control parent)
        {
            using (var dialog = new SWF.OpenFileDialog { Title = Title, FileName = FileName ?? "" })
            {
                dialog.Filter = string.Join("|", Filters.Select(f => f.ToNative()));
                var result = Window.ToEto(Show(dialog, parent));
                if (result == DialogResult.Ok) FileName = dialog.FileName;
                return result;
            }
        }

        internal static SWF.DialogResult Show(SWF.CommonDialog dialog, Control parent)
        {
            var owner = Window.OwnerOf(parent);
            return owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
        }
    }

    public class SelectFolderDialog
    {
        public string Title { get; set; }
        public string Directory { get; set; }

        public DialogResult ShowDialog(Control parent)
        {
            using (var dialog = new SWF.FolderBrowserDialog { Description = Title ?? "", SelectedPath = Directory ?? "" })
            {
                var result = Window.ToEto(OpenFileDialog.Show(dialog, parent));
                if (result == DialogResult.Ok) Directory = dialog.SelectedPath;
                return result;
            }
        }
    }
}
