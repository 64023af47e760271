/*
 * A settings panel for building custom browse views: a name, a layout pattern and three
 * include-lists ticked from the current catalog. Reload reads the catalog, fills the Medium, Kind
 * and Family checklists with per-value model counts, rebuilds the saved-view list and loads a view
 * into the editor. Each edit to the name, layout or ticks calls UpdatePreview, which reloads the
 * catalog and expands the draft's layout for every matching model. Save and Remove change
 * Config.CustomViews, write the config, rebuild the list and then ask the tray to refresh.
 * _editing records which saved slot the editor maps to, and _loading stops the list's selection
 * handler from firing during a rebuild.
 */
using DranoVia.Core;

namespace DranoVia.Tray;

/// <summary>
/// Custom views, built rather than typed. A view is a name, a layout, and per column an allow-list ticked
/// from the library itself: nothing ticked means everything. The preview counts what <em>this</em> layout
/// would make of the real catalog — single files and shards alike — so a typo'd token shows as nothing
/// rather than passing quietly.
/// </summary>
internal sealed class ViewsPage : Panel
{
    /// <summary>
    /// Source of the shared config, the refresh after a change and the balloon notification that
    /// Save and Remove show.
    /// </summary>
    private readonly TrayContext _tray;
    /// <summary>
    /// Checked by RemoveAsync, which returns without removing anything when this returns false.
    /// </summary>
    private readonly Func<bool> _supporter;
    /// <summary>
    /// True only while RefreshList clears and refills the list, so the SelectedIndexChanged handler
    /// does not reload the editor partway through.
    /// </summary>
    private bool _loading;

    private DranoViaConfig Config => _tray.Config;

    /// <summary>
    /// Save is added to this list in BuildBody; nothing in this class reads the list.
    /// </summary>
    internal List<Button> GatedButtons { get; } = [];

    private readonly ListBox _list = new()
    {
        Dock = DockStyle.Fill, BackColor = Theme.Field, ForeColor = Theme.Text,
        BorderStyle = BorderStyle.FixedSingle, Font = Theme.Base, IntegralHeight = false,
    };
    private readonly TextBox _name = new() { Width = 240 };
    private readonly ComboBox _pattern = new()
    {
        Width = 260, BackColor = Theme.Field, ForeColor = Theme.Text, Font = Theme.Base,
    };
    /// <summary>
    /// Each checklist holds FilterItem rows, so a row's Value is used for matching and its text
    /// also shows the model count.
    /// </summary>
    private readonly CheckedListBox _mediums = Checklist(120);
    private readonly CheckedListBox _kinds = Checklist(170);
    private readonly CheckedListBox _families = Checklist(210);
    private readonly Label _preview = new()
    {
        AutoSize = true, ForeColor = Theme.Subtle, Font = Theme.Base, Margin = new Padding(0, 8, 0, 0),
    };
    private readonly ToolTip _tips = new() { AutoPopDelay = 15000, InitialDelay = 400 };
    /// <summary>
    /// Index into Config.CustomViews of the view being edited, or -1 for a new view or a preset; -1
    /// makes Save append. For example, editing the third view sets 2, so Save overwrites slot 2.
    /// </summary>
    private int _editing = -1;

    internal ViewsPage(TrayContext tray, Func<bool> supporter)
    {
        _tray = tray;
        _supporter = supporter;
        Theme.StyleField(_name);
        _name.PlaceholderText = "folder name under browse\\";
        // Every token a view uses is on offer; one holding {format} shows LoRAs only.
        _pattern.Items.AddRange(new object[]
        {
            "{kind}\\{family}", "{family}", "{family}\\{kind}", "{format}\\{family}",
            "{year}\\{kind}", "{drive}\\{kind}\\{family}", "{kind}", "{medium}\\{kind}\\{family}",
        });
        // Selecting the first entry also sets the combo's text, so the layout starts as
        // {kind}\{family}.
        _pattern.SelectedIndex = 0;

        // Docking handles the last-added control first, so adding these in reverse order puts the
        // Views heading on top, then the blurb, then the presets, with the body filling what is
        // left.
        Controls.Add(BuildBody());
        Controls.Add(BuildPresets());
        Controls.Add(new Label
        {
            Text = "Extra browse trees on the drive, arranged and filtered however you like — the same "
                 + "files, seen your way. Start from a preset:",
            ForeColor = Theme.Subtle, Font = Theme.Base, Dock = DockStyle.Top, AutoSize = true,
            MaximumSize = new Size(700, 0), Padding = new Padding(0, 0, 0, 8),
        });
        Controls.Add(new Label
        {
            Text = "Views", Font = Theme.Heading, ForeColor = Theme.Text, AutoSize = true,
            Dock = DockStyle.Top, Padding = new Padding(0, 0, 0, 6),
        });

        // ItemCheck fires before the check state changes, so the preview is refreshed afterwards.
        foreach (var box in new[] { _mediums, _kinds, _families })
            box.ItemCheck += (_, _) => BeginInvoke(UpdatePreview);
        // Every change to the name or the layout runs a full preview, which reloads the catalog
        // file each time.
        _name.TextChanged += (_, _) => UpdatePreview();
        _pattern.TextChanged += (_, _) => UpdatePreview();
        // Skips loads caused by RefreshList, which sets _loading while it changes the selection.
        _list.SelectedIndexChanged += (_, _) => { if (!_loading) LoadSelected(); };
    }

    /// <summary>
    /// CheckOnClick makes one click toggle a row, and each toggle raises ItemCheck, which queues a
    /// preview.
    /// </summary>
    private static CheckedListBox Checklist(int width) => new()
    {
        Width = width, Height = 190, BackColor = Theme.Field, ForeColor = Theme.Text,
        BorderStyle = BorderStyle.FixedSingle, Font = Theme.Base, CheckOnClick = true, IntegralHeight = false,
    };

    private Control BuildPresets()
    {
        FlowLayoutPanel row = new()
        {
            Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 0, 0, 10),
        };
        foreach (var preset in ViewPresets.All)
        {
            Button button = Theme.FlatButton(preset.View.Name, false);
            button.Margin = new Padding(0, 0, 8, 6);
            // Passing editing: -1 means Save adds the preset as a new view instead of overwriting
            // whichever saved view is selected.
            button.Click += (_, _) => LoadIntoEditor(ViewPresets.Copy(preset.View), editing: -1);
            _tips.SetToolTip(button, preset.Description
                + "\n\nLoads it into the editor — change anything you like, then Save view.");
            row.Controls.Add(button);
        }
        return row;
    }

    private Control BuildBody()
    {
        Panel body = new() { Dock = DockStyle.Fill };

        // The saved views are a fixed-width column on the left; the editor fills the rest, so the library
        // lists get their full height instead of a slice of it.
        Panel listPanel = new() { Dock = DockStyle.Left, Width = 260, Padding = new Padding(0, 0, 16, 0) };
        FlowLayoutPanel listButtons = new()
        {
            Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(0, 8, 0, 0),
        };
        Button newButton = Theme.FlatButton("New", false);
        // A new view starts with an empty name and the default layout; Save refuses it until a
        // name is typed.
        newButton.Click += (_, _) => LoadIntoEditor(new CustomView { Pattern = "{kind}\\{family}" }, editing: -1);
        Button removeButton = Theme.FlatButton("Remove", false);
        removeButton.Click += async (_, _) => await RemoveAsync();
        listButtons.Controls.AddRange([newButton, removeButton]);
        _tips.SetToolTip(removeButton,
            "Delete the selected view — its tree disappears from the drive on the next scan. No model files are touched.");
        // The Fill list is added before the Bottom buttons and the Top caption, so it is docked
        // last and takes only the space between them.
        listPanel.Controls.Add(_list);
        listPanel.Controls.Add(listButtons);
        listPanel.Controls.Add(new Label
        {
            Text = "Your views", Font = Theme.SubHeading, ForeColor = Theme.Text, Dock = DockStyle.Top,
            AutoSize = true, Padding = new Padding(0, 0, 0, 6),
        });

        FlowLayoutPanel editor = new()
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
        };

        FlowLayoutPanel nameRow = new()
        {
            AutoSize = true, Margin = new Padding(0, 0, 0, 6),
            Controls = { Theme.Caption("Name"), _name },
        };
        editor.Controls.Add(nameRow);
        _tips.SetToolTip(_name, "The folder this view appears as, under the drive's browse folder.");

        FlowLayoutPanel patternRow = new()
        {
            AutoSize = true, Margin = new Padding(0, 0, 0, 2),
            Controls = { Theme.Caption("Layout"), _pattern },
        };
        editor.Controls.Add(patternRow);
        editor.Controls.Add(new Label
        {
            Text = "Tokens: {kind} {family} {medium} {format} {year} {drive}.  Type your own layout "
                 + "if none fit — a view using {format} holds only LoRAs, since nothing else has one.",
            ForeColor = Theme.Subtle, AutoSize = true, MaximumSize = new Size(470, 0),
            Margin = new Padding(0, 0, 0, 12),
        });

        editor.Controls.Add(new Label
        {
            Text = "Include", Font = Theme.SubHeading, ForeColor = Theme.Text,
            AutoSize = true, Margin = new Padding(0, 0, 0, 2),
        });
        editor.Controls.Add(new Label
        {
            Text = "Tick only what this view should hold. Nothing ticked in a column means all of it — "
                 + "so leaving all three empty gives you the whole library. The number beside each is "
                 + "how many models you have; ticking one at zero is fine, and the view fills as you add them.",
            ForeColor = Theme.Subtle, AutoSize = true, MaximumSize = new Size(470, 0),
            Margin = new Padding(0, 0, 0, 6),
        });
        FlowLayoutPanel columns = new() { AutoSize = true, Margin = new Padding(0, 0, 0, 4) };
        columns.Controls.Add(Column("Medium", _mediums));
        columns.Controls.Add(Column("Kind", _kinds));
        columns.Controls.Add(Column("Family", _families));
        editor.Controls.Add(columns);

        Button clear = Theme.FlatButton("Clear filters", false);
        clear.Margin = new Padding(0, 4, 8, 0);
        // SetItemChecked raises ItemCheck for each row, which queues a preview; the direct call
        // below updates the text straight away.
        clear.Click += (_, _) =>
        {
            foreach (var box in new[] { _mediums, _kinds, _families })
                for (int i = 0; i < box.Items.Count; i++) box.SetItemChecked(i, false);
            UpdatePreview();
        };
        Button save = Theme.FlatButton("Save view", primary: true);
        save.Margin = new Padding(0, 4, 8, 0);
        save.Click += async (_, _) => await SaveAsync();
        GatedButtons.Add(save);
        FlowLayoutPanel actions = new()
        {
            AutoSize = true, Margin = new Padding(0, 6, 0, 0),
            Controls = { save, clear, _preview },
        };
        editor.Controls.Add(actions);

        // The editor is added first so the Left list panel is docked before it, and the editor
        // fills only the remaining width.
        body.Controls.Add(editor);
        body.Controls.Add(listPanel);
        return body;
    }

    private static Control Column(string caption, CheckedListBox box)
    {
        FlowLayoutPanel column = new()
        {
            FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false,
            Margin = new Padding(0, 0, 10, 0),
        };
        column.Controls.Add(new Label
        {
            Text = caption, ForeColor = Theme.Subtle, Font = Theme.Base,
            AutoSize = true, Margin = new Padding(2, 0, 0, 2),
        });
        column.Controls.Add(box);
        return column;
    }

    /// <summary>
    /// Value is what is stored in a view and compared case-insensitively; ToString is only the
    /// row's text, for example "SDXL   (12)".
    /// </summary>
    private sealed record FilterItem(string Value, int Count)
    {
        public override string ToString() => $"{Value}   ({Count})";
    }

    internal void Reload()
    {
        Catalog catalog = Catalog.Load(DranoViaConfig.CatalogPath);
        // Keeps unsharded entries and only the first shard of a sharded one, so a model split into
        // three shards counts once.
        List<CatalogEntry> models = catalog.Entries.Values.Where(e => e.Shard is null or { Index: 1 }).ToList();

        // Each known medium is listed with the number of models Mediums.Of assigns to it, zero
        // included.
        Repopulate(_mediums,
            Mediums.All.Select(m => new FilterItem(m, models.Count(e => Mediums.Of(e.Info) == m))).ToArray());

        // Every kind the library knows is listed, even at zero; families are those actually present,
        // grouped without regard to case.
        Repopulate(_kinds, Enum.GetValues<ModelKind>().Where(k => k != ModelKind.Unknown)
            .OrderBy(k => k.ToString(), StringComparer.OrdinalIgnoreCase)
            .Select(k => new FilterItem(k.ToString(), models.Count(m => m.Info.Kind == k))).ToArray());
        // Entries whose family is "unknown" are left out of this list.
        Repopulate(_families, models.Where(m => m.Info.Family != "unknown")
            .GroupBy(m => m.Info.Family, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => new FilterItem(g.Key, g.Count())).ToArray());

        // With saved views, the first is selected and loaded; with none, the editor gets a blank
        // new view.
        RefreshList();
        if (_list.Items.Count > 0)
        {
            _list.SelectedIndex = 0;
            LoadSelected();
        }
        else
        {
            LoadIntoEditor(new CustomView { Pattern = "{kind}\\{family}" }, editing: -1);
        }
    }

    /// <summary>Ticked stays ticked by value — a re-scan changes counts, not what the user chose.</summary>
    private static void Repopulate(CheckedListBox box, FilterItem[] values)
    {
        // Ticks from the old rows are kept by value; a ticked value that is missing from the new
        // rows drops out of the selection.
        HashSet<string> ticked = box.CheckedItems.Cast<FilterItem>().Select(i => i.Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        box.Items.Clear();
        foreach (FilterItem value in values) box.Items.Add(value, ticked.Contains(value.Value));
    }

    private void RefreshList()
    {
        _loading = true;
        // The old index is restored only if it is still in range; otherwise the list is left with
        // no selection.
        int keep = _list.SelectedIndex;
        _list.Items.Clear();
        foreach (CustomView view in Config.CustomViews) _list.Items.Add(view.ToString());
        if (keep >= 0 && keep < _list.Items.Count) _list.SelectedIndex = keep;
        _loading = false;
    }

    private void LoadSelected()
    {
        // Guards against no selection and against a list that is out of step with
        // Config.CustomViews.
        if (_list.SelectedIndex < 0 || _list.SelectedIndex >= Config.CustomViews.Count) return;
        LoadIntoEditor(ViewPresets.Copy(Config.CustomViews[_list.SelectedIndex]), _list.SelectedIndex);
    }

    private void LoadIntoEditor(CustomView view, int editing)
    {
        _editing = editing;
        _name.Text = view.Name;
        _pattern.Text = view.Pattern;
        Check(_mediums, view.IncludeMediums);
        Check(_kinds, view.IncludeKinds);
        Check(_families, view.IncludeFamilies);
        UpdatePreview();
    }

    private static void Check(CheckedListBox box, List<string> wanted)
    {
        // A wanted value without a matching row has nothing to tick, and since Draft reads only
        // ticked rows, saving afterwards leaves it out.
        HashSet<string> set = wanted.ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < box.Items.Count; i++)
            box.SetItemChecked(i, set.Contains(((FilterItem)box.Items[i]!).Value));
    }

    /// <summary>
    /// The name and layout are trimmed, so a name of only spaces counts as empty in SaveAsync.
    /// </summary>
    private CustomView Draft() => new()
    {
        Name = _name.Text.Trim(),
        Pattern = _pattern.Text.Trim(),
        IncludeMediums = _mediums.CheckedItems.Cast<FilterItem>().Select(i => i.Value).ToList(),
        IncludeKinds = _kinds.CheckedItems.Cast<FilterItem>().Select(i => i.Value).ToList(),
        IncludeFamilies = _families.CheckedItems.Cast<FilterItem>().Select(i => i.Value).ToList(),
    };

    /// <summary>The real effect, per pattern: how many models land in how many folders, here and now.</summary>
    private void UpdatePreview()
    {
        CustomView draft = Draft();
        // An empty layout skips the catalog load and asks for a layout.
        if (draft.Pattern.Length == 0) { _preview.Text = "Choose a layout."; return; }
        Catalog catalog = Catalog.Load(DranoViaConfig.CatalogPath);
        HashSet<string> folders = new(StringComparer.OrdinalIgnoreCase);
        int models = 0;
        foreach (var (key, entry) in catalog.Entries)
        {
            if (entry.Shard is { Index: > 1 }) continue;   // one model, once
            if (!draft.Includes(entry.Info)) continue;
            // A kind missing from KindFolders and the "unknown" family both expand as "_unsorted".
            string kindFolder = ModelPlacements.KindFolders.GetValueOrDefault(entry.Info.Kind, "_unsorted");
            string family = entry.Info.Family == "unknown" ? "_unsorted" : entry.Info.Family;
            string? folder = ModelPlacements.ExpandViewPattern(draft.Pattern, kindFolder, family,
                entry.Info, key, entry.MTimeTicks);
            // When expansion returns null the entry is neither counted nor given a folder, so a
            // layout that cannot place anything previews as no matches.
            if (folder is null) continue;
            models++;
            folders.Add(folder);
        }
        // Counts use the current culture's digit grouping, for example 1234 models in 5 folders
        // reads "1,234 models in 5 folders." and 1 model in 1 folder reads "1 model in 1 folder."
        _preview.Text = models == 0
            ? "No models match — loosen the filters, or check the layout's tokens."
            : $"{models:N0} model{(models == 1 ? "" : "s")} in {folders.Count:N0} folder{(folders.Count == 1 ? "" : "s")}.";
    }

    private async Task SaveAsync()
    {
        CustomView draft = Draft();
        // Both checks run before anything is changed, so a refused save leaves the config as it
        // was.
        if (draft.Name.Length == 0 || draft.Pattern.Length == 0)
        {
            MessageBox.Show(this, "A view needs a name and a layout.", "DranoVia");
            return;
        }
        // The slot being edited is skipped, so re-saving view 2 as "SDXL", or renaming it to
        // "sdxl", is not a clash with itself, while any other view with that name in any case is.
        if (Config.CustomViews.Where((_, i) => i != _editing)
                .Any(v => string.Equals(v.Name, draft.Name, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, $"There's already a view called “{draft.Name}”.", "DranoVia");
            return;
        }

        // An out-of-range index is treated like -1, and after an append _editing points at the new
        // slot so later saves overwrite it.
        if (_editing >= 0 && _editing < Config.CustomViews.Count) Config.CustomViews[_editing] = draft;
        else { Config.CustomViews.Add(draft); _editing = Config.CustomViews.Count - 1; }
        // The config is written before the list is rebuilt, so the list shows the saved names.
        Config.Save();
        RefreshList();
        // With _loading now false, a change of selection here runs LoadSelected and reloads the
        // editor from the saved view.
        _list.SelectedIndex = _editing;
        // The tray refresh is awaited before the balloon, so the message comes after the tray has
        // refreshed.
        await _tray.RefreshAsync("views-changed");
        _tray.Balloon("DranoVia", $"View “{draft.Name}” is on the drive.", ToolTipIcon.Info);
    }

    private async Task RemoveAsync()
    {
        if (_list.SelectedIndex < 0 || _list.SelectedIndex >= Config.CustomViews.Count) return;
        // The supporter check comes after the selection check, so with nothing selected it is not
        // called.
        if (!_supporter()) return;
        // The name is read before removal for the balloon text.
        string name = Config.CustomViews[_list.SelectedIndex].Name;
        Config.CustomViews.RemoveAt(_list.SelectedIndex);
        Config.Save();
        RefreshList();
        // After a removal the first remaining view is loaded, or a blank new view when none are
        // left.
        if (_list.Items.Count > 0) { _list.SelectedIndex = 0; LoadSelected(); }
        else LoadIntoEditor(new CustomView { Pattern = "{kind}\\{family}" }, editing: -1);
        await _tray.RefreshAsync("views-changed");
        _tray.Balloon("DranoVia", $"View “{name}” removed.", ToolTipIcon.Info);
    }
}
