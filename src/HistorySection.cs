/*
 * Shows result history in a searchable, star-filterable list and turns row selection, activation
 * and context-menu choices into events carrying the item or its prompt text. The full list is kept
 * newest first, and ApplyFilter rebuilds both a filtered list and the list box rows in the same
 * order, so a list box index maps straight to an item. Selection survives refiltering when the
 * item still passes, and events raised during the rebuild are suppressed by a flag. HistoryChanged
 * fires after items are added, replaced, cleared or starred.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;

namespace BrateLin
{
    public class HistorySection : Panel
    {
        private readonly TextBox _searchBox;
        private readonly CheckBox _starToggle;
        private readonly ListBox _listBox;
        private readonly ContextMenu _contextMenu;
        /// <summary>
        /// AddItem inserts at the front, keeping newest first; _filteredItems must stay in row
        /// order, because SelectedItem translates list box indexes through it.
        /// </summary>
        private readonly List<ResultHistoryItem> _allItems = new List<ResultHistoryItem>();
        private List<ResultHistoryItem> _filteredItems = new List<ResultHistoryItem>();
        /// <summary>
        /// True while ApplyFilter repopulates the rows, so selection changes made during the
        /// rebuild do not raise ItemSelected.
        /// </summary>
        private bool _isApplyingFilter;
        private bool _showErrors;

        public event Action<ResultHistoryItem> ItemSelected;
        public event Action<string> ForkRequested;
        /// <summary>
        /// Awaited by OnRerun; with several subscribers every handler runs, but only the last one's
        /// Task is awaited.
        /// </summary>
        public event Func<string, Task> RerunRequested;
        public event Action<string> SaveAsTemplateRequested;
        public event Action HistoryChanged;

        public IReadOnlyList<ResultHistoryItem> AllItems => _allItems;

        public ResultHistoryItem SelectedItem
        {
            get
            {
                var idx = _listBox.SelectedIndex;
                return idx >= 0 && idx < _filteredItems.Count ? _filteredItems[idx] : null;
            }
        }

        public HistorySection()
        {
            _searchBox = new TextBox { PlaceholderText = "Search history..." };
            _searchBox.Font = new Font(SystemFont.Default, 8.5f);
            _searchBox.Height = 24;
            _searchBox.TextChanged += (_, __) => ApplyFilter();

            _starToggle = new CheckBox { Text = "★" };
            _starToggle.Font = new Font(SystemFont.Default, 10f);
            _starToggle.Width = 28;
            _starToggle.CheckedChanged += (_, __) => ApplyFilter();

            _listBox = new ListBox();
            _listBox.Font = new Font(SystemFont.Default, 9f);
            _listBox.SelectedIndexChanged += (_, __) => OnItemSelected();
            // Activating a row re-runs its prompt, the same as the context menu's Re-run.
            _listBox.Activated += async (_, __) => await OnRerun();

            _contextMenu = new ContextMenu();
            var forkItem = new ButtonMenuItem { Text = "Fork to editor" };
            forkItem.Click += (_, __) => OnFork();
            var rerunItem = new ButtonMenuItem { Text = "Re-run" };
            rerunItem.Click += async (_, __) => await OnRerun();
            var starItem = new ButtonMenuItem { Text = "Star / Unstar" };
            starItem.Click += (_, __) => ToggleStar();
            var templateItem = new ButtonMenuItem { Text = "Save as template..." };
            templateItem.Click += (_, __) => OnSaveAsTemplate();
            _contextMenu.Items.Add(forkItem);
            _contextMenu.Items.Add(rerunItem);
            _contextMenu.Items.Add(new SeparatorMenuItem());
            _contextMenu.Items.Add(starItem);
            _contextMenu.Items.Add(templateItem);
            _listBox.ContextMenu = _contextMenu;

            var filterRow = new TableLayout
            {
                Spacing = new Size(4, 0),
                Rows =
                {
                    new TableRow(new TableCell(_searchBox, true), new TableCell(_starToggle))
                }
            };

            var layout = new TableLayout
            {
                Spacing = new Size(0, 4),
                Rows =
                {
                    new TableRow(new TableCell(filterRow, true)),
                    new TableRow(new TableCell(_listBox, true)) { ScaleHeight = true }
                }
            };

            Content = new GroupBox
            {
                Text = "History",
                Padding = new Padding(8),
                Content = layout
            };
        }

        /// <summary>
        /// If the filter hides the new item, IndexOf gives -1 and the selection is cleared; this
        /// change happens outside ApplyFilter, so a resulting SelectedIndexChanged reaches
        /// ItemSelected.
        /// </summary>
        public void AddItem(ResultHistoryItem item)
        {
            _allItems.Insert(0, item);
            ApplyFilter();
            _listBox.SelectedIndex = _filteredItems.IndexOf(item);
            HistoryChanged?.Invoke();
        }

        /// <summary>
        /// A null sequence becomes an empty history; the previous selection is kept only if that
        /// item is in the new set.
        /// </summary>
        public void ReplaceItems(IEnumerable<ResultHistoryItem> items)
        {
            _allItems.Clear();
            _allItems.AddRange(items ?? Enumerable.Empty<ResultHistoryItem>());
            ApplyFilter();
            HistoryChanged?.Invoke();
        }

        /// <summary>
        /// Empties all three collections directly instead of through ApplyFilter, so no row is
        /// auto-selected.
        /// </summary>
        public void Clear()
        {
            _allItems.Clear();
            _filteredItems.Clear();
            _listBox.Items.Clear();
            HistoryChanged?.Invoke();
        }

        public void ClearSelection()
        {
            _listBox.SelectedIndex = -1;
        }

        public void FocusSearch()
        {
            _searchBox.Focus();
        }

        public bool ShowErrors
        {
            get { return _showErrors; }
            // Filtering reruns only on a real change; with the default false, items whose HasError
            // is set stay hidden.
            set
            {
                if (_showErrors == value) return;
                _showErrors = value;
                ApplyFilter();
            }
        }

        private void ApplyFilter()
        {
            _isApplyingFilter = true;
            try
            {
                // The query is trimmed, so a whitespace-only search applies no text filter; a
                // match is a case-insensitive substring of Prompt, e.g. "cat" matches "Black Cat".
                var query = (_searchBox.Text ?? string.Empty).Trim();
                var starOnly = _starToggle.Checked == true;

                // Captured before the lists are replaced, because afterwards the old index would
                // point into the new list.
                var oldSel = _listBox.SelectedIndex >= 0 && _listBox.SelectedIndex < _filteredItems.Count
                    ? _filteredItems[_listBox.SelectedIndex]
                    : null;

                _filteredItems = _allItems.Where(item =>
                {
                    if (starOnly && !item.IsStarred) return false;
                    if (!_showErrors && item.HasError) return false;
                    if (!string.IsNullOrEmpty(query))
                    {
                        if ((item.Prompt ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0) return false;
                    }
                    return true;
                }).ToList();

                _listBox.Items.Clear();
                foreach (var item in _filteredItems)
                    _listBox.Items.Add(new ListItem { Text = item.ToString(), Key = item.Id ?? string.Empty });

                // The previous item is reselected at its new position if it passed the filter, no
                // index is set if it was filtered out, and the first row is chosen when nothing
                // was selected before. Example: with A, B and C shown and B selected, a search
                // only A matches leaves no selection.
                if (oldSel != null)
                {
                    var newIdx = _filteredItems.IndexOf(oldSel);
                    if (newIdx >= 0) _listBox.SelectedIndex = newIdx;
                }
                else if (_listBox.Items.Count > 0)
                {
                    _listBox.SelectedIndex = 0;
                }
            }
            finally
            {
                // Reset in finally, so an exception during filtering cannot leave selection events
                // suppressed for good.
                _isApplyingFilter = false;
            }
        }

        private void OnItemSelected()
        {
            if (_isApplyingFilter) return;
            if (SelectedItem != null)
                ItemSelected?.Invoke(SelectedItem);
        }

        private void OnFork()
        {
            // Fork and save-as-template pass only the prompt text and do nothing without a
            // selection or with a blank prompt.
            if (SelectedItem != null && !string.IsNullOrWhiteSpace(SelectedItem.Prompt))
                ForkRequested?.Invoke(SelectedItem.Prompt);
        }

        private async Task OnRerun()
        {
            // Needs a non-blank prompt and at least one subscriber; otherwise the re-run is
            // skipped without notice.
            if (SelectedItem != null && !string.IsNullOrWhiteSpace(SelectedItem.Prompt) && RerunRequested != null)
                await RerunRequested(SelectedItem.Prompt);
        }

        private void ToggleStar()
        {
            var item = SelectedItem;
            if (item == null) return;
            // Flips the flag on the shared item, then refilters; with the star-only filter on,
            // unstarring removes the row, IndexOf returns -1 and no row is reselected.
            item.IsStarred = !item.IsStarred;
            ApplyFilter();
            var idx = _filteredItems.IndexOf(item);
            if (idx >= 0) _listBox.SelectedIndex = idx;
            // Raised after the change, so listeners see the updated star flag.
            HistoryChanged?.Invoke();
        }

        private void OnSaveAsTemplate()
        {
            if (SelectedItem != null && !string.IsNullOrWhiteSpace(SelectedItem.Prompt))
                SaveAsTemplateRequested?.Invoke(SelectedItem.Prompt);
        }
    }
}
