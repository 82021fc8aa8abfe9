/*
 * Lists stored prompt templates in a dropdown, most recently used first, behind a placeholder at
 * index 0, and lets the user pick, save or manage them. Picking an entry raises TemplateSelected
 * with the matching template and records its use in TemplateStorage. Saving pulls the text from
 * the parent through GetCurrentPrompt, asks for a name in a modal dialog, stores a new template
 * and rebuilds the list. The manage button opens TemplateManagerDialog and rebuilds the list when
 * it closes. _templates and the dropdown items must stay in step, with the dropdown always one
 * entry ahead for the placeholder.
 */
using System;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace BrateLin
{
    /// <summary>
    /// Compact template strip for the viewport panel header.
    /// Shows a dropdown of named prompts, a "Save" button to save the current prompt
    /// and a button that opens the template manager.
    /// </summary>
    public class TemplateStrip : Panel
    {
        private readonly DropDown _combo;
        private readonly Button _saveButton;
        private readonly Button _manageButton;
        /// <summary>
        /// Holds templates in dropdown order, so dropdown index n maps to _templates[n - 1];
        /// RefreshList replaces it and sets it on both success and failure, so it is non-null once
        /// the constructor finishes.
        /// </summary>
        private System.Collections.Generic.List<PromptTemplate> _templates;

        public TemplateStrip()
        {
            _combo = new DropDown
            {
                Font = new Font(SystemFont.Default, 9),
                Width = 200
            };
            _combo.SelectedIndexChanged += OnComboSelectionChanged;

            _saveButton = new Button
            {
                Text = "Save",
                Font = new Font(SystemFont.Default, 8),
                Width = 72
            };
            _saveButton.Click += (_, __) => OnSaveClicked();

            _manageButton = new Button
            {
                Text = "⚙",
                Font = new Font(SystemFont.Default, 10),
                Width = 36
            };
            _manageButton.Click += (_, __) => OnManageClicked();

            // Layout: dropdown (takes remaining width) + save and manage buttons in one row
            var layout = new TableLayout
            {
                Spacing = new Size(6, 0),
                Rows =
                {
                    new TableRow(
                        new TableCell(_combo, scaleWidth: true),
                        new TableCell(_saveButton, scaleWidth: false),
                        new TableCell(_manageButton, scaleWidth: false)
                    )
                }
            };

            Content = layout;
            // The handler attached above is detached and reattached inside RefreshList, so filling
            // the list here raises no selection event.
            RefreshList();
        }

        /// <summary>
        /// Getter function that returns the current prompt text from the parent panel.
        /// </summary>
        public Func<string> GetCurrentPrompt { get; set; }

        /// <summary>
        /// Fires when a template is selected from the dropdown.
        /// </summary>
        public event Action<PromptTemplate> TemplateSelected;

        /// <summary>
        /// Reload templates from storage and rebuild the dropdown.
        /// </summary>
        public void RefreshList()
        {
            try
            {
                // Newest LastUsedAt comes first: a template used today is listed above one used
                // last week.
                _templates = TemplateStorage.Load()
                    .OrderByDescending(t => t.LastUsedAt)
                    .ToList();
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine($"BrateLin: Failed to load templates: {ex.Message}");
                // On a load failure the dropdown shows only the placeholder.
                _templates = new System.Collections.Generic.List<PromptTemplate>();
            }

            // Suspend event handler while rebuilding, to avoid recursive fires
            _combo.SelectedIndexChanged -= OnComboSelectionChanged;
            _combo.Items.Clear();

            // First item is always the placeholder
            _combo.Items.Add(new ListItem { Text = "— Select a template —", Key = "" });

            foreach (var t in _templates)
            {
                // A null Id becomes an empty key; selection works by position, not by key.
                _combo.Items.Add(new ListItem { Text = t.ToString(), Key = t.Id ?? "" });
            }

            // Because the handler is detached at this point, resetting to the placeholder does not
            // fire a selection.
            _combo.SelectedIndex = 0; // reset to placeholder
            _combo.SelectedIndexChanged += OnComboSelectionChanged;
        }

        private void OnComboSelectionChanged(object sender, EventArgs e)
        {
            // Selection events raised while a selection is already being handled, for example by a
            // TemplateSelected subscriber, are ignored.
            if (_isHandlingSelection) return;

            int idx = _combo.SelectedIndex;
            if (idx <= 0) return; // ignore placeholder

            // Subtracts the placeholder slot: dropdown index 3 selects _templates[2].
            int templateIndex = idx - 1;
            if (templateIndex < 0 || templateIndex >= _templates.Count)
                return;

            _isHandlingSelection = true;
            try
            {
                var selected = _templates[templateIndex];
                TemplateSelected?.Invoke(selected);
                // Usage is recorded after subscribers run, with its own catch so a tracking
                // failure is logged separately from a selection error; the dropdown order is not
                // rebuilt until the next RefreshList.
                try { TemplateStorage.RecordUse(selected); }
                catch (Exception ex)
                {
                    Rhino.RhinoApp.WriteLine($"BrateLin: Template usage tracking error: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine($"BrateLin: Template selection error: {ex.Message}");
            }
            finally
            {
                // Clears the guard even when a subscriber throws, so later selections are still
                // handled.
                _isHandlingSelection = false;
            }
        }

        private bool _isHandlingSelection;

        private void OnSaveClicked()
        {
            // Get the current prompt text from the parent panel via the getter
            var promptText = GetCurrentPrompt?.Invoke();
            // An unset GetCurrentPrompt yields null, which is treated the same as an empty prompt.
            if (string.IsNullOrWhiteSpace(promptText))
            {
                MessageBox.Show("Enter a prompt first.",
                    "Save Template", MessageBoxButtons.OK, MessageBoxType.Information);
                return;
            }

            var name = PromptForTemplateName(null);
            // Null covers both Cancel and a blank name.
            if (name == null) return; // cancelled

            // The "N" format gives 32 hex digits with no hyphens; both timestamps start at the
            // moment of saving.
            var template = new PromptTemplate
            {
                Id = System.Guid.NewGuid().ToString("N"),
                Name = name,
                PromptText = promptText.Trim(),
                CreatedAt = DateTime.Now,
                LastUsedAt = DateTime.Now
            };

            // A storage failure is only logged; the list is reloaded either way.
            try { TemplateStorage.AddOrUpdate(template); }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine($"BrateLin: Failed to save template: {ex.Message}");
            }
            RefreshList();
        }

        private void OnManageClicked()
        {
            try
            {
                using (var dialog = new TemplateManagerDialog())
                {
                    dialog.ShowDialog();
                }
                // Reloads after the modal dialog closes so the dropdown matches storage again.
                RefreshList();
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine($"BrateLin: Could not open template manager: {ex.Message}");
            }
        }

        /// <summary>
        /// Save the current prompt as a new template. Called from the panel.
        /// </summary>
        public void SavePromptAsTemplate(string promptText)
        {
            // Same steps as the Save button, except the text comes from the caller and blank text
            // is dropped without a message.
            if (string.IsNullOrWhiteSpace(promptText)) return;

            var name = PromptForTemplateName(null);
            if (name == null) return;

            var template = new PromptTemplate
            {
                Id = System.Guid.NewGuid().ToString("N"),
                Name = name,
                PromptText = promptText.Trim(),
                CreatedAt = DateTime.Now,
                LastUsedAt = DateTime.Now
            };

            try { TemplateStorage.AddOrUpdate(template); }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine($"BrateLin: Failed to save template: {ex.Message}");
            }
            RefreshList();
        }

        private string PromptForTemplateName(string defaultName)
        {
            // Stays null unless OK is clicked, so closing the window or pressing Cancel returns
            // null.
            string result = null;

            var textBox = new TextBox
            {
                Text = defaultName ?? string.Empty,
                BackgroundColor = Colors.White,
                TextColor = Colors.Black
            };
            var ok = new Button { Text = "Save" };
            var cancel = new Button { Text = "Cancel" };

            var dialog = new Dialog
            {
                Title = "Save Template",
                MinimumSize = new Size(360, 150),
                Padding = new Padding(12)
            };

            var content = new TableLayout
            {
                Spacing = new Size(8, 8),
                Rows =
                {
                    new TableRow(new Label { Text = "Template name:" }),
                    new TableRow(textBox),
                    new TableRow(
                        new TableLayout
                        {
                            Spacing = new Size(8, 0),
                            Rows =
                            {
                                new TableRow(
                                    null,
                                    ok,
                                    cancel
                                )
                            }
                        }
                    )
                }
            };

            dialog.Content = content;
            // Enter triggers OK and Escape triggers Cancel.
            dialog.DefaultButton = ok;
            dialog.AbortButton = cancel;

            ok.Click += (object s, EventArgs e) =>
            {
                result = textBox.Text.Trim();
                dialog.Close();
            };
            cancel.Click += (object s, EventArgs e) =>
            {
                dialog.Close();
            };

            // ShowModal blocks until one of the click handlers calls Close, and only then is the
            // dialog disposed.
            dialog.ShowModal(ParentWindow);
            dialog.Dispose();

            // A whitespace-only name such as "   " trims to empty and returns null, the same as
            // cancelling.
            return string.IsNullOrWhiteSpace(result) ? null : result;
        }
    }
}
