/*
 * Shows a dialog listing the prompt templates loaded from TemplateStorage, with buttons to rename
 * or delete the selected one. Each change is written to storage at once, and then the whole list
 * is reloaded from storage, so the list box rows and _templates always line up by index. A rename
 * asks for the new name in a small modal form that is built on each call. The Close button is both
 * the accept and the cancel button, so Enter and Esc both close the dialog.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace BrateLin
{
    /// <summary>
    /// Lists the saved prompt templates; rename and delete are saved at once.
    /// </summary>
    public class TemplateManagerDialog : System.Windows.Forms.Form
    {
        private readonly System.Windows.Forms.ListBox _listBox;
        /// <summary>
        /// Kept parallel to the list box: row i shows _templates[i]. RefreshList rebuilds both
        /// together, which is what SelectedTemplate relies on.
        /// </summary>
        private List<PromptTemplate> _templates = new List<PromptTemplate>();

        public TemplateManagerDialog()
        {
            Text = "Prompt Templates";
            Width = 520;
            Height = 400;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            MinimizeBox = false;

            // Anchored on all four sides so the list grows with the sizable form, while the
            // bottom-anchored buttons stay below it.
            _listBox = new System.Windows.Forms.ListBox
            {
                Left = 12,
                Top = 12,
                Width = 480,
                Height = 300,
                Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom |
                         System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right
            };

            var renameButton = new System.Windows.Forms.Button
            {
                Text = "Rename",
                Left = 12,
                Top = 320,
                Width = 90,
                Height = 30,
                Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left
            };
            renameButton.Click += (_, __) => RenameSelected();

            var deleteButton = new System.Windows.Forms.Button
            {
                Text = "Delete",
                Left = 108,
                Top = 320,
                Width = 90,
                Height = 30,
                Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left
            };
            deleteButton.Click += (_, __) => DeleteSelected();

            // Left 417 plus width 75 ends at 492, the same right edge as the list box (12 + 480).
            var closeButton = new System.Windows.Forms.Button
            {
                Text = "Close",
                Left = 417,
                Top = 320,
                Width = 75,
                Height = 30,
                DialogResult = System.Windows.Forms.DialogResult.OK,
                Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right
            };

            // Because the Close button's DialogResult is OK, closing with Esc also returns OK.
            AcceptButton = closeButton;
            CancelButton = closeButton;

            Controls.Add(_listBox);
            Controls.Add(renameButton);
            Controls.Add(deleteButton);
            Controls.Add(closeButton);

            // Fills the list in the constructor so the dialog opens already populated.
            RefreshList();
        }

        /// <summary>
        /// The range check covers -1, which means nothing is selected, and any index past the
        /// loaded templates. Either case gives null, and the actions then do nothing.
        /// </summary>
        private PromptTemplate? SelectedTemplate =>
            _listBox.SelectedIndex >= 0 && _listBox.SelectedIndex < _templates.Count ? _templates[_listBox.SelectedIndex] : null;

        private void RefreshList()
        {
            // Each refresh replaces the objects with newly loaded ones; clearing the items also
            // clears the selection, so nothing is selected after a rename or delete.
            _templates = TemplateStorage.Load();
            _listBox.Items.Clear();
            foreach (var template in _templates)
                _listBox.Items.Add(template.ToString());
        }

        private void RenameSelected()
        {
            var template = SelectedTemplate;
            if (template == null) return;

            var name = AskName(template.Name);
            // Cancel, closing the prompt, or a blank entry leaves the name as it was. Otherwise
            // the name is trimmed, so "  Sky  " is saved as "Sky".
            if (string.IsNullOrWhiteSpace(name)) return;

            template.Name = name.Trim();
            // The edited object is saved and the list is reloaded, so the display shows what
            // storage now holds.
            TemplateStorage.AddOrUpdate(template);
            RefreshList();
        }

        private void DeleteSelected()
        {
            var template = SelectedTemplate;
            if (template == null) return;

            // Deletes by Id at once, without asking for confirmation.
            TemplateStorage.Delete(template.Id);
            RefreshList();
        }

        /// <summary>
        /// Returns the text box contents untrimmed when Rename is pressed, and null on Cancel or
        /// when the window is closed.
        /// </summary>
        private string? AskName(string current)
        {
            // The using block disposes the prompt and its controls; textBox.Text is read inside
            // it, before disposal.
            using (var prompt = new System.Windows.Forms.Form { Text = "Rename Template", Width = 360, Height = 150, StartPosition = System.Windows.Forms.FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false })
            {
                var textBox = new System.Windows.Forms.TextBox { Text = current ?? string.Empty, Left = 12, Top = 12, Width = 320 };
                var ok = new System.Windows.Forms.Button { Text = "Rename", Left = 176, Top = 48, Width = 75, DialogResult = System.Windows.Forms.DialogResult.OK };
                var cancel = new System.Windows.Forms.Button { Text = "Cancel", Left = 257, Top = 48, Width = 75, DialogResult = System.Windows.Forms.DialogResult.Cancel };
                prompt.Controls.Add(textBox);
                prompt.Controls.Add(ok);
                prompt.Controls.Add(cancel);
                prompt.AcceptButton = ok;
                prompt.CancelButton = cancel;
                return prompt.ShowDialog(this) == System.Windows.Forms.DialogResult.OK ? textBox.Text : null;
            }
        }
    }
}
