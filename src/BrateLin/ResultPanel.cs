/*
 * Hosts the Rhino side panel that turns a prompt plus a capture of the active viewport into a
 * generated image, then shows, logs, saves and remembers each result. InitializeComponents builds
 * the controls and wires their events. RunPromptAsync gathers the prompt, the settings and the
 * reference images into an ApiRequest and sends it. Every result or error becomes a history item
 * that goes through AddHistoryItem and DisplayHistoryItem, which is also where selecting an older
 * item lands. Shared flags (_isBusy, _isUpdateRequired, sign-in state) are turned into button
 * states only by UpdateActionState. After load, history is restored and update checks run once at
 * start and again whenever the active document changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace BrateLin
{
    /// <summary>
    /// Dockable panel whose id comes from the Guid attribute, so PanelId is the same on every
    /// build. The constructor publishes the instance through Instance. OnLoadComplete and OnUnLoad
    /// attach and detach the idle hook.
    /// </summary>
    [System.Runtime.InteropServices.Guid("8D5E2A7F-3B1C-4D9E-A6F0-5C8B7E2D1A3F")]
    public class ResultPanel : Panel
    {
        // Properties
        public static Guid PanelId => typeof(ResultPanel).GUID;

        /// <summary>
        /// Set by the constructor to the newest panel so other code can reach it without a
        /// reference. It is not cleared on unload.
        /// </summary>
        public static ResultPanel? Instance { get; private set; }

        /// <summary>
        /// Draws _currentImage scaled to fit. It becomes the preview panel's content only while an
        /// item with image bytes is shown.
        /// </summary>
        private Drawable? _imageView;
        /// <summary>
        /// Decoded bitmap of the displayed item. It is disposed and replaced whenever the display
        /// changes, so no other code should keep a reference to it.
        /// </summary>
        private Image? _currentImage;
        /// <summary>
        /// File paths of the reference images sent with the next request. Duplicates are allowed,
        /// and the count is capped in AttachReferenceImage.
        /// </summary>
        private List<string> _attachedImagePaths = new List<string>();
        private TextArea? _promptTextBox;
        private Button? _runButton;
        private Button? _saveButton;
        private Button? _openFolderButton;
        private Button? _attachImageButton;
        private Button? _supportButton;
        private Button? _loginButton;
        private Label? _statusLabel;
        private Label? _loadingLabel;
        private Panel? _previewPanel;
        private TemplateStrip? _templateStrip;
        private HistorySection? _historySection;
        private StackLayout? _referenceImagePreviewPanel;
        
        // Settings UI
        private Expander? _settingsPanel;
        private DropDown? _modelDropDown;
        private DropDown? _sizeDropDown;
        private DropDown? _aspectRatioDropDown;
        private CheckBox? _searchCheckBox;
        private DropDown? _thinkingLevelDropDown;
        private DropDown? _qualityDropDown;
        private NumericStepper? _numImagesStepper;

        /// <summary>
        /// Set to 0 or 1 through Interlocked.Exchange, so that only one update check runs at a
        /// time.
        /// </summary>
        private int _updateCheckInFlight;
        /// <summary>
        /// True while a generation or login is running. UpdateActionState reads it to disable the
        /// run and save buttons.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// While true, PersistHistory writes nothing. It stays true after a failed load.
        /// </summary>
        private bool _isRestoringHistory;
        /// <summary>
        /// Once set by a required update, the run button opens _requiredUpdateUrl instead of
        /// running a prompt. Nothing in this class sets it back to false.
        /// </summary>
        private bool _isUpdateRequired;
        /// <summary>
        /// Runtime serial of the active document seen by the last idle pass, or 0 when there is
        /// none. HandleRhinoIdle compares against it to detect document switches.
        /// </summary>
        private uint _lastActiveDocumentSerialNumber;
        private string? _requiredUpdateUrl;
        /// <summary>
        /// Item currently on screen. Auto-save, the viewers and the web editor all act on it.
        /// </summary>
        private ResultHistoryItem? _currentItem;
        /// <summary>
        /// Null or empty means auto-save is off. It is set only through the folder dialog and is
        /// not persisted.
        /// </summary>
        private string? _autoSaveDirectory;

        /// <summary>
        /// Instance is assigned before the controls are built. If InitializeComponents throws, the
        /// error is only written to the Rhino console and the panel stays partly built.
        /// </summary>
        public ResultPanel()
        {
            // Assigned first, so Instance points at this panel even when building the controls
            // fails.
            Instance = this;
            try
            {
                InitializeComponents();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("BrateLin: ResultPanel constructor error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Builds the panel from top to bottom: a header with title, login button and status text,
        /// then the template strip, the prompt group, the preview area and the history list. It
        /// attaches every control event and ends with UpdateActionState so the buttons start out
        /// matching the sign-in state.
        /// </summary>
        private void InitializeComponents()
        {
            MinimumSize = new Size(120, 640);

            var titleLabel = new Label
            {
                Text = "Nano Banana",
                Font = new Font(SystemFont.Bold, 12),
                VerticalAlignment = VerticalAlignment.Center
            };

            _loginButton = new Button
            {
                Font = new Font(SystemFont.Default, 8)
            };
            // The async handler runs on the UI event, and LoginAsync continues in the background
            // while the browser flow completes.
            _loginButton.Click += async (_, __) => await HandleLoginClickAsync();
            // Called as soon as the button exists, so its label and colours match the stored
            // sign-in state before first display.
            UpdateLoginButton();

            _statusLabel = new Label
            {
                Text = "Idle",
                Font = new Font(SystemFont.Default, 9),
                TextColor = Color.FromArgb(105, 105, 105, 255),
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };

            var headerLayout = new TableLayout
            {
                Spacing = new Size(8, 0),
                Rows =
                {
                    new TableRow(
                        new TableCell(titleLabel, true),
                        new TableCell(_loginButton, false),
                        new TableCell(_statusLabel, false))
                }
            };

            // The strip pulls the current prompt through this delegate when it needs it, so it
            // never holds a reference to the text box.
            _templateStrip = new TemplateStrip
            {
                GetCurrentPrompt = () => _promptTextBox?.Text ?? string.Empty
            };
            _templateStrip.TemplateSelected += OnTemplateSelected;

            _promptTextBox = new TextArea
            {
                Font = new Font(SystemFont.Default, 10),
                Height = 80,
                Wrap = true
            };
            // Ctrl+Enter runs the prompt from the keyboard. Because the key combination must match
            // exactly, Ctrl+Shift+Enter is not handled here.
            _promptTextBox.KeyDown += (s, e) =>
            {
                // Marking the key as handled stops the text area from also inserting a newline.
                if (e.KeyData == (Keys.Enter | Keys.Control))
                {
                    e.Handled = true;
                    // _runButton is created below, but this handler only runs after construction.
                    // Checking Enabled applies the same busy, sign-in and update rules as a mouse
                    // click.
                    if (_runButton!.Enabled)
                        _ = HandleRunOrUpdateClickAsync();
                }
            };

            _runButton = new Button
            {
                Text = "▶",
                ToolTip = "Run prompt (Ctrl+Enter)",
                Width = 36
            };
            _runButton.Click += async (_, __) => await HandleRunOrUpdateClickAsync();

            _saveButton = new Button
            {
                Text = "💾",
                ToolTip = "Set auto-save folder",
                Width = 36
            };
            _saveButton.Click += (_, __) => SetAutoSaveDirectory();

            _openFolderButton = new Button
            {
                Text = "📂",
                ToolTip = "Open image folder",
                Width = 36
            };
            _openFolderButton.Click += (_, __) => OpenAutoSaveDirectory();

            _supportButton = new Button
            {
                Text = "💬",
                ToolTip = "Send feedback",
                Width = 36
            };
            _supportButton.Click += (_, __) => OpenSupportPage();

            _attachImageButton = new Button
            {
                Text = "📎",
                ToolTip = "Attach reference image",
                Width = 36
            };
            _attachImageButton.Click += (_, __) => AttachReferenceImage();

            // Must run before actionsPanel and promptPanelLayout are built, because it creates
            // _settingsPanel, which they place in a row.
            InitializeSettingsPanel();

            var actionsPanel = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Padding = new Padding(0, 8, 0, 0),
                Items =
                {
                    _runButton,
                    _saveButton,
                    _openFolderButton,
                    _attachImageButton,
                    _supportButton
                }
            };

            // Starts hidden. UpdateReferenceImagePreview fills it and shows it only while images
            // are attached.
            _referenceImagePreviewPanel = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Padding = new Padding(0, 4, 0, 0),
                Visible = false
            };

            // The trailing null row takes up the spare height, so the prompt controls stay packed
            // at the top of the group.
            var promptPanelLayout = new TableLayout
            {
                Spacing = new Size(0, 4),
                Rows =
                {
                    new TableRow(new TableCell(_promptTextBox, true)),
                    new TableRow(new TableCell(_referenceImagePreviewPanel, true)),
                    new TableRow(new TableCell(_settingsPanel, true)),
                    new TableRow(new TableCell(actionsPanel, true)),
                    null
                }
            };

            var promptGroup = new GroupBox
            {
                Text = "Prompt",
                Padding = new Padding(4),
                Content = promptPanelLayout
            };

            _imageView = new Drawable();

            // Letterbox fit: the image is scaled to touch the view's limiting side and centred on
            // the other. For example, a 1024x512 image (ratio 2.0) in a 400x400 view (ratio 1.0)
            // takes the first branch and draws 400x200 at x 0, y 100.
            _imageView.Paint += (s, e) =>
            {
                // Zero-sized images are skipped, so the ratio below never divides by zero.
                if (_currentImage != null && _currentImage.Width > 0 && _currentImage.Height > 0)
                {
                    float imageRatio = (float)_currentImage.Width / _currentImage.Height;
                    float viewRatio = (float)_imageView.Width / _imageView.Height;
                    float drawWidth, drawHeight;
                    
                    if (imageRatio > viewRatio)
                    {
                        drawWidth = _imageView.Width;
                        drawHeight = drawWidth / imageRatio;
                    }
                    else
                    {
                        drawHeight = _imageView.Height;
                        drawWidth = drawHeight * imageRatio;
                    }
                    
                    float x = (_imageView.Width - drawWidth) / 2;
                    float y = (_imageView.Height - drawHeight) / 2;
                    
                    e.Graphics.DrawImage(_currentImage, x, y, drawWidth, drawHeight);
                }
            };

            // Only a primary click opens the image. Holding Ctrl picks the native viewer, and a
            // plain click picks the web editor.
            _imageView.MouseDown += (s, e) =>
            {
                if (e.Buttons == MouseButtons.Primary)
                {
                    OpenCurrentImage(e.Modifiers.HasFlag(Keys.Control));
                }
            };

            // This one label is reused for the idle hint, the progress messages and the error or
            // empty-result notices. Only its text changes.
            _loadingLabel = new Label
            {
                Text = "Run a prompt to generate a result.",
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Font = new Font(SystemFont.Default, 14),
                TextColor = Colors.Gray
            };

            _previewPanel = new Panel
            {
                BackgroundColor = Color.FromArgb(240, 240, 240, 255),
                Content = _loadingLabel,
                MinimumSize = new Size(100, 200)
            };

            // ShowErrors is read once from the plugin settings here. It defaults to false when no
            // settings exist.
            _historySection = new HistorySection
            {
                Height = 180,
                ShowErrors = BrateLinPlugin.Instance?.Settings?.GetBool("ShowErrors", false) ?? false
            };
            _historySection.ItemSelected += DisplayHistoryItem;
            // Fork copies an older prompt into the box for editing. Rerun sends it again directly
            // through RunPromptAsync.
            _historySection.ForkRequested += (prompt) =>
            {
                _promptTextBox.Text = prompt;
                FocusPrompt();
            };
            _historySection.RerunRequested += RunPromptAsync;
            _historySection.SaveAsTemplateRequested += (prompt) =>
            {
                _templateStrip.SavePromptAsTemplate(prompt);
            };
            // Every change to the history list writes the whole list to storage. PersistHistory
            // skips this while a restore is running.
            _historySection.HistoryChanged += PersistHistory;

            // Only the preview row has ScaleHeight, so any extra vertical space goes to the image
            // and not to the other rows.
            var layout = new TableLayout
            {
                Padding = new Padding(8),
                Spacing = new Size(0, 6),
                Rows =
                {
                    new TableRow(new TableCell(headerLayout, true)),
                    new TableRow(new TableCell(_templateStrip, true)),
                    new TableRow(new TableCell(promptGroup, true)),
                    new TableRow(new TableCell(_previewPanel, true)) { ScaleHeight = true },
                    new TableRow(new TableCell(_historySection, true))
                }
            };

            // The Scrollable keeps the panel usable when Rhino docks it smaller than MinimumSize.
            Content = new Scrollable
            {
                Content = layout,
                Border = BorderType.None,
                ExpandContentWidth = true,
                ExpandContentHeight = true
            };

            UpdateActionState();
        }

        /// <summary>
        /// Goes through Application.Invoke, so callers on any thread can move focus to the prompt.
        /// The caret lands at the end of the existing text.
        /// </summary>
        public void FocusPrompt()
        {
            Application.Instance.Invoke(() =>
            {
                _promptTextBox.Focus();
                _promptTextBox.CaretIndex = _promptTextBox.Text.Length;
            });
        }

        /// <summary>
        /// Builds the settings controls and restores each one from the plugin's persistent
        /// settings. The model, quality and thinking selections are set before their change
        /// handlers are attached, so restoring them does not write them back. Size and aspect ratio
        /// are filled in by the UpdateAvailableParameters call at the end, because their choices
        /// depend on the model.
        /// </summary>
        private void InitializeSettingsPanel()
        {
            var settings = BrateLinPlugin.Instance?.Settings;

            _modelDropDown = new DropDown();
            // Each item's Key is the model name sent in the request and saved under "Model". Text
            // is only the label shown to the user.
            _modelDropDown.Items.Add(new ListItem { Key = "gemini-3.1-flash-image-preview", Text = "Fast (Gemini 3.1 Flash)" });
            _modelDropDown.Items.Add(new ListItem { Key = "gemini-3-pro-image-preview", Text = "Quality (Gemini 3 Pro)" });
            _modelDropDown.Items.Add(new ListItem { Key = "gpt-image-2", Text = "OpenAI (GPT Image 2)" });
            _modelDropDown.SelectedIndex = GetSettingIndex(settings, "Model", _modelDropDown.Items, 0);

            _sizeDropDown = new DropDown();
            _aspectRatioDropDown = new DropDown();

            _qualityDropDown = new DropDown();
            _qualityDropDown.Items.Add(new ListItem { Key = "auto", Text = "Auto" });
            _qualityDropDown.Items.Add(new ListItem { Key = "low", Text = "Low" });
            _qualityDropDown.Items.Add(new ListItem { Key = "medium", Text = "Medium" });
            _qualityDropDown.Items.Add(new ListItem { Key = "high", Text = "High" });
            _qualityDropDown.Items.Add(new ListItem { Key = "standard", Text = "Standard" });
            _qualityDropDown.SelectedIndex = GetSettingIndex(settings, "Quality", _qualityDropDown.Items, 0);

            // Limited to 1 through 4 whole images. Its value is stored as an integer under
            // "NumImages".
            _numImagesStepper = new NumericStepper
            {
                MinValue = 1,
                MaxValue = 4,
                Value = settings?.GetInteger("NumImages", 1) ?? 1,
                MaximumDecimalPlaces = 0,
                Width = 100
            };

            _thinkingLevelDropDown = new DropDown();
            _thinkingLevelDropDown.Items.Add(new ListItem { Key = "minimal", Text = "Minimal" });
            _thinkingLevelDropDown.Items.Add(new ListItem { Key = "high", Text = "High" });
            _thinkingLevelDropDown.SelectedIndex = GetSettingIndex(settings, "ThinkingLevel", _thinkingLevelDropDown.Items, 0);

            _searchCheckBox = new CheckBox
            {
                Text = "Use Google Search",
                ToolTip = "Enhance prompt with live search results",
                Checked = settings?.GetBool("GoogleSearch", false) ?? false
            };

            // Changing the model also rebuilds the size and aspect lists and switches which
            // controls are enabled.
            _modelDropDown.SelectedIndexChanged += (_, __) => { SaveSetting("Model", _modelDropDown); UpdateAvailableParameters(); };
            _sizeDropDown.SelectedIndexChanged += (_, __) => SaveSetting("ImageSize", _sizeDropDown);
            _aspectRatioDropDown.SelectedIndexChanged += (_, __) => SaveSetting("AspectRatio", _aspectRatioDropDown);
            _qualityDropDown.SelectedIndexChanged += (_, __) => SaveSetting("Quality", _qualityDropDown);
            // Settings are saved to disk on every change, not when the panel closes.
            _numImagesStepper.ValueChanged += (_, __) => { BrateLinPlugin.Instance?.Settings?.SetInteger("NumImages", (int)_numImagesStepper!.Value); BrateLinPlugin.Instance?.SaveSettings(); };
            _searchCheckBox.CheckedChanged += (_, __) => { BrateLinPlugin.Instance?.Settings?.SetBool("GoogleSearch", _searchCheckBox!.Checked ?? false); BrateLinPlugin.Instance?.SaveSettings(); };
            _thinkingLevelDropDown.SelectedIndexChanged += (_, __) => SaveSetting("ThinkingLevel", _thinkingLevelDropDown);

            var tableLayout = new TableLayout
            {
                Spacing = new Size(5, 5),
                Padding = new Padding(5),
                Rows =
                {
                    new TableRow(new TableCell(new Label { Text = "Model:", VerticalAlignment = VerticalAlignment.Center }), new TableCell(_modelDropDown, true)),
                    new TableRow(new TableCell(new Label { Text = "Size:", VerticalAlignment = VerticalAlignment.Center }), new TableCell(_sizeDropDown, true)),
                    new TableRow(new TableCell(new Label { Text = "Aspect:", VerticalAlignment = VerticalAlignment.Center }), new TableCell(_aspectRatioDropDown, true)),
                    new TableRow(new TableCell(new Label { Text = "Quality:", VerticalAlignment = VerticalAlignment.Center }), new TableCell(_qualityDropDown, true)),
                    new TableRow(new TableCell(new Label { Text = "Images:", VerticalAlignment = VerticalAlignment.Center }), new TableCell(_numImagesStepper, true)),
                    new TableRow(new TableCell(new Label { Text = "Thinking:", VerticalAlignment = VerticalAlignment.Center }), new TableCell(_thinkingLevelDropDown, true)),
                    new TableRow(null, new TableCell(_searchCheckBox, true))
                }
            };

            _settingsPanel = new Expander
            {
                Header = "Generation Settings",
                Expanded = false,
                Content = tableLayout
            };

            UpdateAvailableParameters();
        }

        /// <summary>
        /// Refills the size and aspect-ratio lists for the selected model and enables only the
        /// controls that model uses. The lists differ: OpenAI gets pixel sizes and a single locked
        /// 1:1 ratio, Gemini Flash gets an extra 512px size and four extreme ratios, and Gemini Pro
        /// gets neither. It then restores the previous selections where they still exist.
        /// </summary>
        private void UpdateAvailableParameters()
        {
            if (_modelDropDown == null) return;

            var modelKey = (_modelDropDown.SelectedValue as ListItem)?.Key;
            bool isGeminiFlash = modelKey == "gemini-3.1-flash-image-preview";
            bool isOpenAI = modelKey == "gpt-image-2";

            var settings = BrateLinPlugin.Instance?.Settings;
            
            // The old selections are read before the lists are cleared, because clearing drops
            // SelectedValue.
            string? targetSize = (_sizeDropDown?.SelectedValue as ListItem)?.Key;
            string? targetRatio = (_aspectRatioDropDown?.SelectedValue as ListItem)?.Key;

            _sizeDropDown!.Items.Clear();
            if (isOpenAI)
            {
                _sizeDropDown.Items.Add(new ListItem { Key = "auto", Text = "Auto" });
                _sizeDropDown.Items.Add(new ListItem { Key = "1024x1024", Text = "1024x1024" });
                _sizeDropDown.Items.Add(new ListItem { Key = "1536x1024", Text = "1536x1024 (Landscape)" });
                _sizeDropDown.Items.Add(new ListItem { Key = "1024x1536", Text = "1024x1536 (Portrait)" });
            }
            else
            {
                _sizeDropDown.Items.Add(new ListItem { Key = "auto", Text = "Auto" });
                if (isGeminiFlash) _sizeDropDown.Items.Add(new ListItem { Key = "512", Text = "512px" });
                _sizeDropDown.Items.Add(new ListItem { Key = "1K", Text = "1K" });
                _sizeDropDown.Items.Add(new ListItem { Key = "2K", Text = "2K" });
            }

            _aspectRatioDropDown!.Items.Clear();
            if (isOpenAI)
            {
                _aspectRatioDropDown.Items.Add(new ListItem { Key = "1:1", Text = "1:1 Square" });
                _aspectRatioDropDown.Enabled = false;
                // The quality and image-count controls are enabled only for OpenAI. The Gemini
                // branch turns them off.
                _qualityDropDown.Enabled = true;
                _numImagesStepper.Enabled = true;
            }
            else
            {
                _aspectRatioDropDown.Enabled = true;
                _qualityDropDown.Enabled = false;
                _numImagesStepper.Enabled = false;
                _aspectRatioDropDown.Items.Add(new ListItem { Key = "auto", Text = "Auto" });
                _aspectRatioDropDown.Items.Add(new ListItem { Key = "1:1", Text = "1:1 Square" });
                _aspectRatioDropDown.Items.Add(new ListItem { Key = "16:9", Text = "16:9 Widescreen" });
                _aspectRatioDropDown.Items.Add(new ListItem { Key = "9:16", Text = "9:16 Vertical" });
                _aspectRatioDropDown.Items.Add(new ListItem { Key = "4:3", Text = "4:3 Standard" });
                _aspectRatioDropDown.Items.Add(new ListItem { Key = "3:4", Text = "3:4 Portrait" });
                if (isGeminiFlash)
                {
                    _aspectRatioDropDown.Items.Add(new ListItem { Key = "1:4", Text = "1:4" });
                    _aspectRatioDropDown.Items.Add(new ListItem { Key = "4:1", Text = "4:1" });
                    _aspectRatioDropDown.Items.Add(new ListItem { Key = "1:8", Text = "1:8" });
                    _aspectRatioDropDown.Items.Add(new ListItem { Key = "8:1", Text = "8:1" });
                }
            }

            _thinkingLevelDropDown!.Enabled = !isOpenAI;
            _searchCheckBox!.Enabled = !isOpenAI;

            // The old key is looked up in the new list. Index 0 counts as not found, and then the
            // stored "ImageSize" setting decides. For example, switching from Flash with "512" to
            // Pro finds no "512", so the stored size or "auto" is used.
            int sizeIdx = 0;
            if (targetSize != null)
            {
                for (int i = 0; i < _sizeDropDown.Items.Count; i++)
                {
                    if (_sizeDropDown.Items[i].Key == targetSize) sizeIdx = i;
                }
            }
            // An earlier selection that was at index 0 ("auto") also falls through to the stored
            // setting.
            if (sizeIdx == 0) sizeIdx = GetSettingIndex(settings, "ImageSize", _sizeDropDown.Items, 0);
            _sizeDropDown.SelectedIndex = sizeIdx;

            int ratioIdx = 0;
            if (targetRatio != null)
            {
                for (int i = 0; i < _aspectRatioDropDown.Items.Count; i++)
                {
                    if (_aspectRatioDropDown.Items[i].Key == targetRatio) ratioIdx = i;
                }
            }
            // Works the same way as the size lookup: an unmatched ratio or "auto" falls back to
            // the stored "AspectRatio" setting, and then to index 0.
            if (ratioIdx == 0) ratioIdx = GetSettingIndex(settings, "AspectRatio", _aspectRatioDropDown.Items, 0);
            _aspectRatioDropDown.SelectedIndex = ratioIdx;
        }

        /// <summary>
        /// Returns the index of the first item whose Key equals the stored string, or defaultIndex
        /// when there are no settings or no match. For example, a stored Quality of "high" gives
        /// index 3 in the quality list.
        /// </summary>
        private int GetSettingIndex(PersistentSettings? settings, string key, ListItemCollection items, int defaultIndex)
        {
            if (settings == null) return defaultIndex;
            string val = settings.GetString(key, string.Empty);
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Key == val) return i;
            }
            return defaultIndex;
        }

        /// <summary>
        /// Stores only the Key of the selected item. A drop-down with nothing selected writes
        /// nothing.
        /// </summary>
        private void SaveSetting(string key, DropDown dropDown)
        {
            if (dropDown.SelectedValue is ListItem item)
            {
                BrateLinPlugin.Instance?.Settings?.SetString(key, item.Key);
                BrateLinPlugin.Instance?.SaveSettings();
            }
        }

        /// <summary>
        /// Refuses once Configuration.MaxReferenceImages paths are attached. Picking the same file
        /// twice adds it twice.
        /// </summary>
        private void AttachReferenceImage()
        {
            if (_attachedImagePaths.Count >= Configuration.MaxReferenceImages)
            {
                MessageBox.Show($"You can only attach up to {Configuration.MaxReferenceImages} reference images.", "Limit reached", MessageBoxButtons.OK, MessageBoxType.Warning);
                return;
            }

            var dlg = new OpenFileDialog
            {
                Title = "Select Reference Image",
                Filters = { new FileFilter("Images", "png", "jpg", "jpeg", "webp") }
            };
            // A cancelled dialog leaves the list unchanged.
            if (dlg.ShowDialog(ParentWindow) == DialogResult.Ok)
            {
                _attachedImagePaths.Add(dlg.FileName);
                UpdateReferenceImagePreview();
            }
        }

        /// <summary>
        /// Rebuilds every thumbnail from _attachedImagePaths on each call. Paths that fail to load
        /// as a bitmap are dropped from the list, and the panel is hidden when the list ends up
        /// empty.
        /// </summary>
        private void UpdateReferenceImagePreview()
        {
            _referenceImagePreviewPanel!.Items.Clear();
            
            if (_attachedImagePaths.Count == 0)
            {
                _referenceImagePreviewPanel.Visible = false;
                return;
            }

            foreach (var path in _attachedImagePaths.ToList()) // .ToList() to avoid modifying while enumerating if remove is called
            {
                try
                {
                    var bmp = new Bitmap(path);
                    var itemLayout = new StackLayout { Orientation = Orientation.Vertical, Spacing = 2 };
                    
                    var removeBtn = new LinkButton { Text = "[X]", Font = new Font(SystemFont.Default, 6) };
                    // The closure captures this thumbnail's path. List.Remove deletes only the
                    // first matching entry, so a duplicate attachment stays until its own [X] is
                    // clicked.
                    removeBtn.Click += (s, e) => 
                    {
                        _attachedImagePaths.Remove(path);
                        UpdateReferenceImagePreview();
                    };

                    itemLayout.Items.Add(new StackLayoutItem(removeBtn, HorizontalAlignment.Right, false));
                    itemLayout.Items.Add(new ImageView { Image = bmp, Size = new Size(40, 40) });

                    _referenceImagePreviewPanel.Items.Add(new StackLayoutItem(itemLayout));
                }
                catch
                {
                    // A file that cannot be decoded is dropped silently, without any message.
                    _attachedImagePaths.Remove(path);
                }
            }

            _referenceImagePreviewPanel.Visible = _attachedImagePaths.Count > 0;
            UpdateActionState();
        }

        /// <summary>
        /// Queued with AsyncInvoke so it can be called from any thread. It shows the message in
        /// place of the image until DisplayHistoryItem swaps content back.
        /// </summary>
        public void ShowLoading(string message = "Processing...")
        {
            Application.Instance.AsyncInvoke(() =>
            {
                _loadingLabel!.Text = message;
                _previewPanel!.Content = _loadingLabel;
            });
        }

        /// <summary>
        /// Runs one generation from start to end. The prompt is trimmed, the API base is resolved,
        /// the viewport is captured, and the request is built from the settings and attachments.
        /// The reply becomes a history item that is displayed and auto-saved. Each failure type is
        /// turned into status text, an error item or a sign-in or verification prompt. The finally
        /// block always clears _isBusy, whatever path is taken.
        /// </summary>
        public async Task RunPromptAsync(string prompt)
        {
            prompt = (prompt ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(prompt))
            {
                SetStatus("Enter a prompt to continue.", Color.FromArgb(139, 0, 0, 255));
                FocusPrompt();
                return;
            }

            string apiBase;
            try
            {
                // Configuration.ApiBaseUrl can throw InvalidOperationException. That is recorded
                // as an error item before any busy state is set, so nothing needs resetting.
                apiBase = Configuration.ApiBaseUrl;
            }
            catch (InvalidOperationException ex)
            {
                ShowError(prompt, ex.Message);
                RhinoApp.WriteLine("BrateLin: " + ex.Message);
                return;
            }

            // The box is overwritten with the trimmed prompt, so reruns from history also appear
            // in the prompt box.
            _promptTextBox!.Text = prompt;
            _isBusy = true;
            UpdateActionState();
            SetStatus("Capturing viewport...", Color.FromArgb(105, 105, 105, 255));
            ShowLoading("Capturing viewport...");

            // Captures synchronously on the calling thread. A null result ends the run here and
            // restores the idle hint.
            var imageData = ViewportCapture.CaptureActiveViewport();
            if (imageData == null)
            {
                _isBusy = false;
                UpdateActionState();
                SetStatus("Viewport capture failed.", Color.FromArgb(139, 0, 0, 255));
                ShowLoading("Run a prompt to generate a result.");
                return;
            }

            var request = new ApiRequest
            {
                Image = imageData,
                Prompt = prompt,
                Model = (_modelDropDown?.SelectedValue as ListItem)?.Key ?? "gemini-3.1-flash-image-preview"
            };

            // Every setting with a Key is sent, even when its control is disabled for the chosen
            // model. For example, quality is also sent for Gemini.
            if (_sizeDropDown?.SelectedValue is ListItem sizeItem && !string.IsNullOrEmpty(sizeItem.Key))
                request.Parameters["imageSize"] = sizeItem.Key;

            if (_aspectRatioDropDown?.SelectedValue is ListItem ratioItem && !string.IsNullOrEmpty(ratioItem.Key))
                request.Parameters["aspectRatio"] = ratioItem.Key;

            if (_qualityDropDown?.SelectedValue is ListItem qualityItem && !string.IsNullOrEmpty(qualityItem.Key))
                request.Parameters["quality"] = qualityItem.Key;

            // The stepper's value is a double. With zero decimal places 2.0 formats as "2", and
            // "1" is used only when the stepper is missing.
            request.Parameters["n"] = _numImagesStepper?.Value.ToString() ?? "1";

            if (_thinkingLevelDropDown?.SelectedValue is ListItem thinkingItem && !string.IsNullOrEmpty(thinkingItem.Key))
                request.Parameters["thinkingLevel"] = thinkingItem.Key;

            // bool.ToString gives "True" or "False", which is lowercased to "true" or "false" for
            // the request.
            request.Parameters["googleSearch"] = (_searchCheckBox?.Checked ?? false).ToString().ToLowerInvariant();

            foreach (var path in _attachedImagePaths)
            {
                try
                {
                    // Files are read at send time, so an image removed or changed on disk after
                    // attaching is picked up here. A failed read is logged and the request goes
                    // out without it.
                    request.ReferenceImages.Add(File.ReadAllBytes(path));
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"BrateLin: Failed to load reference image {path}: {ex.Message}");
                }
            }

            // The API key may be null when nobody is signed in. The server's rejection then comes
            // back as UnauthorizedAccessException below.
            var client = new ApiClient(apiBase, BrateLinPlugin.Instance?.Auth?.ApiKey);
            try
            {
                SetStatus("Generating...", Color.FromArgb(105, 105, 105, 255));
                ShowLoading("Generating...");

                var response = await client.SendRequestAsync(request);
                var item = new ResultHistoryItem
                {
                    Timestamp = DateTime.Now,
                    Prompt = prompt,
                    ResponseText = response.TextResponse ?? string.Empty,
                    ImageData = response.ImageData,
                    MimeType = response.MimeType
                };

                // Adding to history comes first so the item has an Id before it is displayed or
                // saved.
                AddHistoryItem(item);
                DisplayHistoryItem(item);
                AutoSaveImage(item);
                SetStatus("Complete", Color.FromArgb(34, 139, 34, 255));
            }
            catch (EmailVerificationRequiredException ex)
            {
                var message = string.IsNullOrWhiteSpace(ex.Message) ? "Please verify your email before using BrateLin." : ex.Message;
                ShowEmailVerificationRequiredPrompt(message, ex.VerificationUrl);
            }
            catch (UnauthorizedAccessException)
            {
                // An unauthorized reply clears the stored sign-in, records an error item and asks
                // the user to sign in again. The button refresh is queued on the UI thread.
                BrateLinPlugin.Instance?.Auth?.Logout();
                ShowError(prompt, "Please sign in to use BrateLin.");
                ShowLoginRequiredPrompt();
                Application.Instance.AsyncInvoke(() =>
                {
                    UpdateLoginButton();
                    UpdateActionState();
                });
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("BrateLin API error: " + ex.Message);
                ShowError(prompt, ex.Message);
            }
            finally
            {
                _isBusy = false;
                UpdateActionState();
            }
        }

        /// <summary>
        /// While an update is required, the run button and Ctrl+Enter open the update page instead
        /// of generating.
        /// </summary>
        private async Task HandleRunOrUpdateClickAsync()
        {
            if (_isUpdateRequired)
            {
                OpenUrl(_requiredUpdateUrl, "Opened update page");
                return;
            }

            await RunPromptAsync(_promptTextBox?.Text ?? string.Empty);
        }

        /// <summary>
        /// Records a reply that was produced elsewhere. The prompt is taken from the current text
        /// of the box, and unlike RunPromptAsync it does not auto-save the image.
        /// </summary>
        public void UpdateWithResponse(ApiResponse response)
        {
            if (response == null) return;

            var item = new ResultHistoryItem
            {
                Timestamp = DateTime.Now,
                Prompt = _promptTextBox?.Text ?? string.Empty,
                ResponseText = response.TextResponse ?? string.Empty,
                ImageData = response.ImageData,
                MimeType = response.MimeType
            };

            AddHistoryItem(item);
            DisplayHistoryItem(item);
            SetStatus("Complete", Color.FromArgb(34, 139, 34, 255));
        }

        /// <summary>
        /// Queued with AsyncInvoke so it can be called off the UI thread. It records the failure as
        /// a history item with ErrorMessage set and no image, and shows it.
        /// </summary>
        public void ShowError(string prompt, string message)
        {
            Application.Instance.AsyncInvoke(() =>
            {
                var item = new ResultHistoryItem
                {
                    Timestamp = DateTime.Now,
                    Prompt = prompt,
                    ResponseText = string.Empty,
                    ErrorMessage = message
                };

                AddHistoryItem(item);
                DisplayHistoryItem(item);
                SetStatus("Error", Color.FromArgb(139, 0, 0, 255));
            });
        }

        /// <summary>
        /// Items without an Id get a new GUID written as 32 hex digits with no dashes ("N" format).
        /// Existing ids are kept.
        /// </summary>
        private void AddHistoryItem(ResultHistoryItem item)
        {
            if (string.IsNullOrWhiteSpace(item.Id))
            {
                item.Id = Guid.NewGuid().ToString("N");
            }

            _historySection?.AddItem(item);
        }
        
        /// <summary>
        /// Resets the panel to its idle state on the UI thread. It clears the history selection,
        /// the prompt, the image and the status, but leaves the history items and the attachments
        /// as they are.
        /// </summary>
        private void ClearWorkspace()
        {
            Application.Instance.AsyncInvoke(() =>
            {
                _historySection?.ClearSelection();
                _currentItem = null;
                
                // Clear prompt
                if (_promptTextBox != null)
                {
                    _promptTextBox.Text = string.Empty;
                }
                
                // Clear image preview
                var oldImage = _currentImage;
                // The field is cleared before Dispose so a Paint between the two lines cannot draw
                // a disposed bitmap.
                _currentImage = null;
                oldImage?.Dispose();
                _imageView?.Invalidate();
                
                // Reset loading label and set up back in panel
                if (_loadingLabel != null && _previewPanel != null)
                {
                    _loadingLabel.Text = "Run a prompt to generate a result.";
                    _previewPanel.Content = _loadingLabel;
                }
                
                SetStatus("Idle", Color.FromArgb(105, 105, 105, 255));
                UpdateActionState();
            });
        }

        /// <summary>
        /// Central display path for new results, errors and items picked from history. It logs the
        /// item, replaces the bitmap (or shows the matching notice), syncs the prompt box and
        /// refreshes the buttons.
        /// </summary>
        private void DisplayHistoryItem(ResultHistoryItem item)
        {
            _currentItem = item;
            WriteHistoryItemToConsole(item);

            var oldImage = _currentImage;
            _currentImage = null;
            oldImage?.Dispose();

            if (item.ImageData != null && item.ImageData.Length > 0)
            {
                // The bytes are decoded into a new Bitmap each time the item is shown, including
                // when it is picked again from history.
                using var ms = new MemoryStream(item.ImageData);
                _currentImage = new Bitmap(ms);

                if (_previewPanel != null)
                {
                    _previewPanel.Content = _imageView;
                }
                _imageView?.Invalidate();
            }
            else
            {
                if (_loadingLabel != null)
                {
                    _loadingLabel.Text = item.HasError
                        ? "The request failed. See Rhino Console for details."
                        : "No image returned.";
                }

                if (_previewPanel != null)
                {
                    _previewPanel.Content = _loadingLabel;
                }
            }

            // The box is only written when its text differs, so reselecting the item for the
            // current prompt leaves the text and caret alone.
            if (!string.Equals(_promptTextBox?.Text, item.Prompt, StringComparison.Ordinal))
            {
                _promptTextBox!.Text = item.Prompt ?? string.Empty;
            }

            UpdateActionState();
        }

        /// <summary>
        /// Echoes an item to the Rhino console. The prompt is cut to 180 characters plus "...". An
        /// error prints only its message. A response prints at most its first 10 non-empty lines.
        /// For example, a 12-line response prints 10 lines followed by "... (truncated)".
        /// </summary>
        private static void WriteHistoryItemToConsole(ResultHistoryItem? item)
        {
            if (item == null) return;

            var prompt = (item.Prompt ?? string.Empty).Trim();
            var trimmedPrompt = prompt.Length > 180 ? prompt.Substring(0, 180) + "..." : prompt;
            if (!string.IsNullOrWhiteSpace(trimmedPrompt))
            {
                RhinoApp.WriteLine("NanoBanana prompt: " + trimmedPrompt);
            }

            if (item.HasError)
            {
                RhinoApp.WriteLine("NanoBanana error: " + (item.ErrorMessage ?? "Unknown error"));
                return;
            }

            var responseText = (item.ResponseText ?? string.Empty).Trim();
            // CRLF is normalized first, so splitting on '\n' works for both line-ending styles.
            // RemoveEmptyEntries drops blank lines before the 10-line cut.
            var allLines = responseText
                .Replace("\r\n", "\n")
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var lines = allLines.Take(10).ToList();

            if (lines.Count == 0)
            {
                return;
            }

            RhinoApp.WriteLine("NanoBanana response:");
            foreach (var line in lines)
            {
                var trimmedLine = line.Trim();
                // Lines made only of whitespace still count toward the 10 taken above but are not
                // printed.
                if (trimmedLine.Length == 0) continue;
                RhinoApp.WriteLine("  " + trimmedLine);
            }

            if (allLines.Length > lines.Count)
            {
                RhinoApp.WriteLine("  ... (truncated)");
            }
        }

        /// <summary>
        /// Picks the auto-save folder, starting in the previous one if it still exists. Cancelling
        /// leaves auto-save as it was. On success the save button shows a check mark and the
        /// currently displayed image is saved at once.
        /// </summary>
        private void SetAutoSaveDirectory()
        {
            var dlg = new SelectFolderDialog
            {
                Title = "Select a folder to auto-save resulting images"
            };

            if (!string.IsNullOrEmpty(_autoSaveDirectory) && Directory.Exists(_autoSaveDirectory))
            {
                dlg.Directory = _autoSaveDirectory;
            }

            if (dlg.ShowDialog(ParentWindow) != DialogResult.Ok)
            {
                return;
            }

            _autoSaveDirectory = dlg.Directory;
            _saveButton!.Text = "💾✓";
            _saveButton.ToolTip = "Auto-save enabled: " + _autoSaveDirectory;
            SetStatus("Auto-save: " + _autoSaveDirectory, Color.FromArgb(34, 139, 34, 255));

            // Auto-save current image if one exists
            if (_currentItem != null)
            {
                AutoSaveImage(_currentItem);
            }
        }

        /// <summary>
        /// Writes the item's image into the auto-save folder, creating the folder if needed.
        /// Nothing happens when auto-save is off or there is no image. Failures are logged and
        /// shown in the status but not rethrown, so a generation still counts as complete.
        /// </summary>
        private void AutoSaveImage(ResultHistoryItem item)
        {
            if (string.IsNullOrEmpty(_autoSaveDirectory))
            {
                return;
            }

            if (item == null || item.ImageData == null || item.ImageData.Length == 0)
            {
                return;
            }

            try
            {
                if (!Directory.Exists(_autoSaveDirectory))
                {
                    Directory.CreateDirectory(_autoSaveDirectory);
                }

                // Names come from the item's own timestamp, not the time of saving. A collision
                // appends -1, -2 and so on. For example, a second image in the same second becomes
                // nanobanana-20240101-120000-1.png.
                var timestamp = item.Timestamp.ToString("yyyyMMdd-HHmmss");
                var fileName = $"nanobanana-{timestamp}.png";
                var filePath = Path.Combine(_autoSaveDirectory, fileName);
                var counter = 1;
                while (File.Exists(filePath))
                {
                    fileName = $"nanobanana-{timestamp}-{counter}.png";
                    filePath = Path.Combine(_autoSaveDirectory, fileName);
                    counter++;
                }

                // The bytes are written unchanged. The .png extension is used whatever MimeType
                // says.
                File.WriteAllBytes(filePath, item.ImageData);
                RhinoApp.WriteLine($"NanoBanana: Auto-saved image to {filePath}");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"NanoBanana: Auto-save failed: {ex.Message}");
                SetStatus("Auto-save failed", Color.FromArgb(139, 0, 0, 255));
            }
        }

        /// <summary>
        /// Opens the auto-save folder when it is set and exists, otherwise the history image folder
        /// from ResultHistoryStorage, in the system file browser.
        /// </summary>
        private void OpenAutoSaveDirectory()
        {
            var targetDirectory = !string.IsNullOrEmpty(_autoSaveDirectory) && Directory.Exists(_autoSaveDirectory)
                ? _autoSaveDirectory
                : ResultHistoryStorage.ImageDirectory;

            if (string.IsNullOrEmpty(targetDirectory) || !Directory.Exists(targetDirectory))
            {
                SetStatus("No image folder found", Color.FromArgb(139, 0, 0, 255));
                return;
            }

            try
            {
                // UseShellExecute makes the operating system open a folder path with its default
                // handler.
                ProcessStartInfo processStartInfo = new ProcessStartInfo
                {
                    FileName = targetDirectory,
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(processStartInfo);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("BrateLin: Failed to open folder: " + ex.Message);
                SetStatus("Could not open folder", Color.FromArgb(139, 0, 0, 255));
            }
        }

        /// <summary>
        /// Writes the label directly without marshalling, so callers must already be on the UI
        /// thread.
        /// </summary>
        private void SetStatus(string text, Color color)
        {
            _statusLabel!.Text = text;
            _statusLabel.TextColor = color;
        }

        /// <summary>
        /// Restores saved history into the list while _isRestoringHistory blocks PersistHistory.
        /// Without that flag, any HistoryChanged raised during the replace would write back a
        /// half-restored list.
        /// </summary>
        private void LoadPersistedHistory()
        {
            _isRestoringHistory = true;

            try
            {
                var persistedItems = ResultHistoryStorage.Load();
                _historySection?.ReplaceItems(persistedItems);
                _isRestoringHistory = false;
            }
            catch (Exception ex)
            {
                // The flag stays set, so that the history file that could not be read is not overwritten.
                RhinoApp.WriteLine("BrateLin: Failed to load history: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes every current item in one call. Errors are logged and swallowed, so a failed save
        /// never interrupts the change that triggered it.
        /// </summary>
        private void PersistHistory()
        {
            if (_isRestoringHistory)
            {
                return;
            }

            try
            {
                ResultHistoryStorage.SaveAll(_historySection?.AllItems ?? new List<ResultHistoryItem>());
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("BrateLin: Failed to persist history: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the displayed image in the system's default viewer. It needs a file on disk, which
        /// ResultHistoryStorage.EnsureImageFile provides, so items without image bytes are ignored.
        /// </summary>
        private void OpenCurrentImageInNativeViewer()
        {
            if (_currentItem == null || _currentItem.ImageData == null || _currentItem.ImageData.Length == 0)
            {
                return;
            }

            try
            {
                var imagePath = ResultHistoryStorage.EnsureImageFile(_currentItem);
                if (string.IsNullOrWhiteSpace(imagePath) || !System.IO.File.Exists(imagePath))
                {
                    SetStatus("Image file unavailable", Color.FromArgb(139, 0, 0, 255));
                    return;
                }

                var info = new ProcessStartInfo
                {
                    FileName = imagePath,
                    UseShellExecute = true,
                };
                System.Diagnostics.Process.Start(info);
                SetStatus("Opened image", Color.FromArgb(34, 139, 34, 255));
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("BrateLin: Failed to open image: " + ex.Message);
                SetStatus("Could not open image", Color.FromArgb(139, 0, 0, 255));
            }
        }

        /// <summary>
        /// Ctrl-click goes straight to the native viewer. A plain click tries the web editor, which
        /// falls back to the native viewer itself.
        /// </summary>
        private void OpenCurrentImage(bool ctrlHeld = false)
        {
            if (ctrlHeld)
            {
                OpenCurrentImageInNativeViewer();
                return;
            }

            OpenCurrentImageInWebEditor();
        }

        /// <summary>
        /// Starts the plugin's editor server if needed, gets a session for the displayed item and
        /// opens its URL in the default browser. A missing server or any exception falls back to
        /// the native viewer, so a click still shows the image.
        /// </summary>
        private void OpenCurrentImageInWebEditor()
        {
            if (_currentItem == null || _currentItem.ImageData == null || _currentItem.ImageData.Length == 0)
            {
                return;
            }

            try
            {
                var server = BrateLinPlugin.Instance?.EditorServer;
                if (server == null)
                {
                    SetStatus("Editor unavailable", Color.FromArgb(139, 0, 0, 255));
                    OpenCurrentImageInNativeViewer();
                    return;
                }

                server.Start();
                // The call reuses a session when one fits, so clicking the same item repeatedly
                // does not necessarily create new sessions.
                var sessionId = server.CreateOrReuseSession(_currentItem);
                var editorUrl = server.GetEditorUrl(sessionId);

                var info = new ProcessStartInfo
                {
                    FileName = editorUrl,
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(info);
                SetStatus("Opened editor", Color.FromArgb(34, 139, 34, 255));
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("BrateLin: Failed to open web editor: " + ex.Message);
                SetStatus("Web editor failed, opening native viewer", Color.FromArgb(139, 0, 0, 255));
                OpenCurrentImageInNativeViewer();
            }
        }

        /// <summary>
        /// Replaces the whole prompt with the template text and puts the caret at the end. A null
        /// PromptText becomes an empty prompt.
        /// </summary>
        private void OnTemplateSelected(PromptTemplate template)
        {
            var promptText = template.PromptText ?? string.Empty;
            _promptTextBox!.Text = promptText;
            _promptTextBox!.Focus();
            _promptTextBox.CaretIndex = _promptTextBox.Text.Length;
        }

        /// <summary>
        /// The only place the action buttons' state is derived from _isUpdateRequired, _isBusy and
        /// sign-in. In update mode the run button needs a known update URL. Otherwise it needs a
        /// signed-in user. Both cases also require not busy. Attach and open-folder stay enabled
        /// throughout.
        /// </summary>
        private void UpdateActionState()
        {
            var authenticated = BrateLinPlugin.Instance?.Auth?.IsAuthenticated == true;
            _runButton!.Text = _isUpdateRequired ? "⬆" : "▶";
            _runButton.ToolTip = _isUpdateRequired ? "Update required" : "Run prompt (Ctrl+Enter)";
            _runButton.Enabled = _isUpdateRequired
                ? (!_isBusy && !string.IsNullOrWhiteSpace(_requiredUpdateUrl))
                : (!_isBusy && authenticated);
            _saveButton!.Enabled = !_isBusy;
            _supportButton!.Enabled = true;
        }

        /// <summary>
        /// Toggles one button between the Logout and Sign In styles based on the current auth
        /// state. It must be re-run after any login or logout.
        /// </summary>
        private void UpdateLoginButton()
        {
            var auth = BrateLinPlugin.Instance?.Auth;
            _loginButton!.Visible = true;

            if (auth?.IsAuthenticated == true)
            {
                _loginButton.Text = "Logout";
                _loginButton.BackgroundColor = Colors.Transparent;
                _loginButton.TextColor = SystemColors.ControlText;
                _loginButton.ToolTip = "Sign out of BrateLin";
            }
            else
            {
                _loginButton.Text = "Sign In";
                _loginButton.BackgroundColor = Color.FromArgb(66, 133, 244, 255);
                _loginButton.TextColor = Colors.White;
                _loginButton.ToolTip = "Sign in to connect your BrateLin account";
            }
        }

        /// <summary>
        /// Queued on the UI thread. It focuses the Sign In button and then shows a modal warning
        /// that points to it.
        /// </summary>
        private void ShowLoginRequiredPrompt()
        {
            Application.Instance.AsyncInvoke(() =>
            {
                SetStatus("Sign in required", Color.FromArgb(139, 0, 0, 255));
                UpdateLoginButton();
                _loginButton?.Focus();
                MessageBox.Show(
                    ParentWindow,
                    "Please sign in to use BrateLin. Click the Sign In button at the top of the panel to continue.",
                    "Sign in required",
                    MessageBoxButtons.OK,
                    MessageBoxType.Warning);
            });
        }

        /// <summary>
        /// Offers to open a verification page. The URL comes from the exception or defaults to the
        /// API base plus "/dashboard". TrimEnd removes a trailing '/' first so the joined address
        /// has a single slash.
        /// </summary>
        private void ShowEmailVerificationRequiredPrompt(string message, string? actionUrl = null)
        {
            Application.Instance.AsyncInvoke(() =>
            {
                SetStatus("Verify email", Color.FromArgb(255, 140, 0, 255));
                var targetUrl = string.IsNullOrWhiteSpace(actionUrl)
                    ? $"{Configuration.ApiBaseUrl.TrimEnd('/')}/dashboard"
                    : actionUrl;

                var result = MessageBox.Show(
                    ParentWindow,
                    string.IsNullOrWhiteSpace(message)
                        ? "Please verify your email."
                        : message,
                    "Error",
                    MessageBoxButtons.YesNo,
                    MessageBoxType.Warning);

                if (result == DialogResult.Yes)
                {
                    OpenUrl(targetUrl, "Opened verification page");
                }
            });
        }

        /// <summary>
        /// When signed in, the click logs out at once. When signed out, it runs the browser login
        /// while busy, then reports success, timeout, cancel or failure. Every path clears _isBusy
        /// and refreshes both buttons.
        /// </summary>
        private async Task HandleLoginClickAsync()
        {
            var auth = BrateLinPlugin.Instance?.Auth;
            if (auth == null) return;

            if (auth.IsAuthenticated)
            {
                auth.Logout();
                SetStatus("Logged out", Color.FromArgb(105, 105, 105, 255));
                UpdateLoginButton();
                UpdateActionState();
                return;
            }

            _isBusy = true;
            UpdateActionState();
            SetStatus("Opening browser for login...", Color.FromArgb(105, 105, 105, 255));

            try
            {
                bool success = await auth.LoginAsync();
                // Invoke marshals the result back to the UI thread, because the await may resume
                // elsewhere. A false result is reported as a timeout.
                Application.Instance.Invoke(() =>
                {
                    if (success)
                    {
                        SetStatus("Logged in", Color.FromArgb(34, 139, 34, 255));
                    }
                    else
                    {
                        SetStatus("Login timed out", Color.FromArgb(139, 0, 0, 255));
                    }

                    _isBusy = false;
                    UpdateLoginButton();
                    UpdateActionState();
                });
            }
            catch (TaskCanceledException)
            {
                Application.Instance.Invoke(() =>
                {
                    SetStatus("Login timed out", Color.FromArgb(139, 0, 0, 255));
                    _isBusy = false;
                    UpdateLoginButton();
                    UpdateActionState();
                });
            }
            catch (OperationCanceledException)
            {
                Application.Instance.Invoke(() =>
                {
                    SetStatus("Login cancelled", Color.FromArgb(139, 0, 0, 255));
                    _isBusy = false;
                    UpdateLoginButton();
                    UpdateActionState();
                });
            }
            catch (Exception ex)
            {
                Application.Instance.Invoke(() =>
                {
                    SetStatus("Login failed", Color.FromArgb(139, 0, 0, 255));
                    _isBusy = false;
                    UpdateLoginButton();
                    UpdateActionState();
                });
                RhinoApp.WriteLine("BrateLin login error: " + ex.Message);
            }
        }

        private void OpenSupportPage()
        {
            OpenUrl(Configuration.SupportUrl, "Opened support page");
        }

        /// <summary>
        /// Asks the update endpoint whether a newer version exists and shows the call to action on
        /// the UI thread. Cancellations are ignored silently, and other errors only reach the
        /// console.
        /// </summary>
        private async Task CheckForUpdatesOnLaunchAsync()
        {
            // Exchange returns the previous value. A 1 means another check is already running, so
            // this call returns without doing anything. The finally block puts the flag back to 0.
            if (Interlocked.Exchange(ref _updateCheckInFlight, 1) == 1)
            {
                return;
            }

            try
            {
                var currentVersion = GetCurrentPluginVersion();
                var updateUrl = Configuration.UpdateCheckUrl;
                // An empty update URL turns update checks off completely.
                if (string.IsNullOrWhiteSpace(updateUrl))
                {
                    return;
                }

                var updateInfo = await ApiClient.CheckForUpdateAsync(currentVersion, updateUrl, 10000);
                if (updateInfo == null || !updateInfo.IsUpdateAvailable)
                {
                    return;
                }

                Application.Instance.Invoke(() =>
                {
                    ShowUpdateCallToAction(updateInfo, currentVersion);
                });
            }
            catch (TaskCanceledException)
            {
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("BrateLin: Update check failed: " + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _updateCheckInFlight, 0);
            }
        }

        /// <summary>
        /// Runs on every Rhino idle pass but only acts when the active document's serial changes,
        /// including to or from no document (0). Each switch queues another update check.
        /// </summary>
        private void HandleRhinoIdle(object? sender, EventArgs e)
        {
            var currentDocument = RhinoDoc.ActiveDoc;
            var currentSerial = currentDocument?.RuntimeSerialNumber ?? 0;
            if (currentSerial == _lastActiveDocumentSerialNumber)
            {
                return;
            }

            _lastActiveDocumentSerialNumber = currentSerial;

            Application.Instance.AsyncInvoke(() =>
            {
                CheckForUpdatesOnLaunchAsync();
            });
        }

        /// <summary>
        /// Builds the title, message and link from the server reply, using defaults for empty
        /// fields. A required update switches the run button into update mode, shows a warning and
        /// opens the page straight away. An optional one only asks whether to open it.
        /// </summary>
        private void ShowUpdateCallToAction(UpdateCheckInfo updateInfo, string currentVersion)
        {
            var title = string.IsNullOrWhiteSpace(updateInfo.CtaTitle)
                ? "BrateLin update available"
                : updateInfo.CtaTitle;

            var message = string.IsNullOrWhiteSpace(updateInfo.CtaMessage)
                ? $"A newer plugin version is available.\n\nCurrent: {currentVersion}\nLatest: {updateInfo.LatestVersion ?? "unknown"}"
                : updateInfo.CtaMessage.Replace("\\n", "\n");

            var updateUrl = string.IsNullOrWhiteSpace(updateInfo.UpdateUrl)
                ? Configuration.SupportUrl
                : updateInfo.UpdateUrl;

            if (updateInfo.IsRequired)
            {
                // Both fields must be set before UpdateActionState runs. Without a URL the run
                // button would be disabled in update mode.
                _isUpdateRequired = true;
                _requiredUpdateUrl = updateUrl;
                MessageBox.Show(
                    message + "\n\nThis update is required to continue receiving support and fixes.",
                    title,
                    MessageBoxButtons.OK,
                    MessageBoxType.Warning);
                OpenUrl(updateUrl, "Opened update page");
                SetStatus("Update required", Color.FromArgb(139, 0, 0, 255));
                UpdateActionState();
                return;
            }

            var result = MessageBox.Show(
                message + "\n\nWould you like to update now?",
                title,
                MessageBoxButtons.YesNo,
                MessageBoxType.Information);

            if (result == DialogResult.Yes)
            {
                OpenUrl(updateUrl, "Opened update page");
            }

            SetStatus("Update available", Color.FromArgb(255, 140, 0, 255));
        }

        /// <summary>
        /// Builds a three-part version string from the assembly version. Undefined parts report -1
        /// and are clamped to 0. For example, an assembly version of 2.1 gives "2.1.0".
        /// </summary>
        private static string GetCurrentPluginVersion()
        {
            var version = typeof(BrateLinPlugin).Assembly.GetName().Version;
            if (version == null)
            {
                return "0.0.0";
            }

            var major = Math.Max(version.Major, 0);
            var minor = Math.Max(version.Minor, 0);
            var build = Math.Max(version.Build, 0);
            return $"{major}.{minor}.{build}";
        }

        /// <summary>
        /// Opens a URL in the default browser and sets the given success status. Blank URLs are
        /// ignored. Any failure shows the same update-page failure text, whichever caller it came
        /// from.
        /// </summary>
        private void OpenUrl(string? url, string successStatus)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            try
            {
                var info = new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true,
                };
                System.Diagnostics.Process.Start(info);
                if (!string.IsNullOrWhiteSpace(successStatus))
                {
                    SetStatus(successStatus, Color.FromArgb(34, 139, 34, 255));
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("BrateLin: Failed to open URL: " + ex.Message);
                SetStatus("Could not open update page.", Color.FromArgb(139, 0, 0, 255));
            }
        }

        /// <summary>
        /// Records the current document's serial before subscribing to Idle, so the first idle pass
        /// does not start a second check. History loading and the first update check are queued
        /// until after load.
        /// </summary>
        protected override void OnLoadComplete(EventArgs e)
        {
            base.OnLoadComplete(e);
            _lastActiveDocumentSerialNumber = RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0;
            RhinoApp.Idle += HandleRhinoIdle;

            Application.Instance.AsyncInvoke(() =>
            {
                LoadPersistedHistory();
                _ = CheckForUpdatesOnLaunchAsync();
            });
        }

        /// <summary>
        /// Unsubscribing detaches the panel from Rhino's static Idle event, which would otherwise
        /// keep calling HandleRhinoIdle on this instance.
        /// </summary>
        protected override void OnUnLoad(EventArgs e)
        {
            RhinoApp.Idle -= HandleRhinoIdle;
            base.OnUnLoad(e);
        }
    }
}
