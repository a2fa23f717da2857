/*
 * A Windows Forms main window maps installed Windows printers to TCP ports, starts and stops the
 * print bridge, and keeps the saved settings in step with the screen. Settings are loaded into
 * _settings, whose printer list is bound to the grid. Each grid edit or option checkbox change
 * goes through SaveFromUi, which writes the file and then asks the bridge to reload. Log changes
 * are pushed into a read-only text box and marshalled onto the UI thread when needed. Closing may
 * hide the window to a notification-area icon, and what happens on first show depends on the
 * minimized flag and the auto-start setting.
 */
using System.Diagnostics;
using System.Drawing.Printing;
using PdvPrintBridge.Models;
using PdvPrintBridge.Services;

namespace PdvPrintBridge;

public sealed class MainForm : Form
{
    private readonly LogService _log = new();
    private readonly SettingsStore _settingsStore = new();
    private readonly WindowsStartupService _windowsStartup = new();
    /// <summary>
    /// Assigned in the constructor because it needs the log and settings store instances. The field
    /// initializers above have already run by then, so the bridge shares those same objects.
    /// </summary>
    private readonly PrintBridgeService _bridge;
    private readonly NotifyIcon _trayIcon;
    private readonly ContextMenuStrip _trayMenu;

    private readonly Label _titleLabel = new();
    private readonly Label _taglineLabel = new();
    private readonly Label _ipLabel = new();
    private readonly Panel _statusBadge = new();
    private readonly Panel _statusDot = new();
    private readonly Label _statusLabel = new();
    private readonly DataGridView _grid = new();
    private readonly TextBox _logBox = new();
    private readonly Button _btnStart = new();
    private readonly Button _btnStop = new();
    private readonly Button _btnAdd = new();
    private readonly Button _btnRemove = new();
    private readonly Button _btnAbout = new();
    private readonly LinkLabel _footerLink = new();
    private readonly Label _footerLabel = new();
    private readonly CheckBox _chkStartWithWindows = new();
    private readonly CheckBox _chkAutoStart = new();
    private readonly CheckBox _chkTray = new();
    private readonly CheckBox _chkArchive = new();

    /// <summary>
    /// Replaced by LoadSettingsToUi. The grid binds straight to its Printers list, so edits in the
    /// grid change this object before SaveFromUi writes it.
    /// </summary>
    private AppSettings _settings = new();
    /// <summary>
    /// Set only by ExitApplication, so that OnFormClosing lets the close go through instead of
    /// hiding to the tray.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// True while the checkboxes are being set from code. It makes SaveFromUi and the
    /// start-with-Windows handler return at once, so loading does not write the file back or touch
    /// the startup registration.
    /// </summary>
    private bool _loadingSettings;
    private readonly bool _startMinimized;
    /// <summary>
    /// Stays null when no logo file exists. Dispose releases the image loaded into it.
    /// </summary>
    private PictureBox? _logoBox;

    public MainForm(bool startMinimized = false)
    {
        _startMinimized = startMinimized;
        _bridge = new PrintBridgeService(_log, _settingsStore);
        Text = AppBranding.WindowTitle;
        Width = 1080;
        Height = 740;
        MinimumSize = new Size(960, 640);
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        Icon = AppIconFactory.Create();
        UiTheme.ApplyForm(this);

        _trayMenu = new ContextMenuStrip();
        _trayMenu.Items.Add("Abrir", null, (_, _) => ShowFromTray());
        _trayMenu.Items.Add("Sobre", null, (_, _) => ShowAbout());
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add("Sair", null, (_, _) => ExitApplication());

        _trayIcon = new NotifyIcon
        {
            Text = AppBranding.TrayTooltip,
            Icon = AppIconFactory.Create(),
            Visible = true,
            ContextMenuStrip = _trayMenu
        };
        _trayIcon.DoubleClick += (_, _) => ShowFromTray();

        // The order matters: controls exist before handlers are wired, and handlers are wired
        // before settings load, which is why loading needs the _loadingSettings guard. The log
        // subscription comes after loading, and the RefreshLogs call below shows whatever was
        // logged until then.
        BuildLayout();
        WireEvents();
        LoadSettingsToUi();
        _log.Changed += RefreshLogs;
        RefreshNetworkInfo();
        RefreshLogs();

        if (_startMinimized)
        {
            // Zero opacity and no taskbar entry keep the window from flashing before the Shown
            // handler hides it.
            Opacity = 0;
            ShowInTaskbar = false;
            Shown += (_, _) =>
            {
                Hide();
                // Opacity is restored after hiding, so a later ShowFromTray shows a visible
                // window. TryAutoStart will not bring the window forward here because
                // _startMinimized is set.
                Opacity = 1;
                if (_settings.AutoStartServers)
                    TryAutoStart(hideToTray: false);
            };
        }
        else
        {
            Shown += (_, _) =>
            {
                if (_settings.AutoStartServers)
                    TryAutoStart(hideToTray: false);
                else
                    EnsureMainWindowVisible();
            };
        }
    }

    /// <summary>
    /// Docking is laid out in reverse of the order the controls were added. The header, added last,
    /// claims the top edge first; the footer and log group take the bottom; the printers group,
    /// added first, fills what is left.
    /// </summary>
    private void BuildLayout()
    {
        Controls.Add(BuildPrintersGroup());
        Controls.Add(BuildLogGroup());
        Controls.Add(BuildFooter());
        Controls.Add(BuildHeader());
    }

    private Panel BuildHeader()
    {
        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 122,
            BackColor = UiTheme.Header,
            Padding = new Padding(18, 16, 18, 12)
        };

        _logoBox = TryLoadLogo();
        if (_logoBox is not null)
        {
            _logoBox.Size = new Size(138, 38);
            _logoBox.Location = new Point(18, 16);
            header.Controls.Add(_logoBox);
        }

        _titleLabel.Text = "Diin Print";
        _titleLabel.ForeColor = Color.White;
        _titleLabel.Font = new Font("Segoe UI Semibold", 16, FontStyle.Bold);
        _titleLabel.AutoSize = true;
        _titleLabel.Location = _logoBox is null ? new Point(18, 18) : new Point(170, 16);

        _taglineLabel.Text = "USB → Rede TCP 9100 para o PDV+";
        _taglineLabel.ForeColor = Color.FromArgb(180, 210, 245);
        _taglineLabel.Font = new Font("Segoe UI", 9f);
        _taglineLabel.AutoSize = true;
        _taglineLabel.Location = new Point(_titleLabel.Left, 48);

        _ipLabel.ForeColor = UiTheme.Brand;
        _ipLabel.Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
        _ipLabel.AutoSize = false;
        _ipLabel.Size = new Size(720, 24);
        _ipLabel.Location = new Point(18, 82);
        _ipLabel.TextAlign = ContentAlignment.MiddleLeft;

        _statusBadge.Size = new Size(156, 28);
        _statusBadge.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _statusBadge.BackColor = Color.FromArgb(40, 255, 255, 255);
        _statusBadge.Location = new Point(header.Width - _statusBadge.Width - 18, 18);
        // The badge position is recomputed from the header width on each resize, keeping it 18
        // pixels from the right edge.
        header.Resize += (_, _) => _statusBadge.Location = new Point(header.Width - _statusBadge.Width - 18, 18);

        _statusDot.Size = new Size(8, 8);
        _statusDot.Location = new Point(10, 10);
        _statusDot.BackColor = UiTheme.Warning;

        _statusLabel.ForeColor = Color.White;
        _statusLabel.Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold);
        _statusLabel.AutoSize = true;
        _statusLabel.Location = new Point(24, 6);
        _statusLabel.Text = "Parado";

        _statusBadge.Controls.Add(_statusDot);
        _statusBadge.Controls.Add(_statusLabel);

        header.Controls.Add(_statusBadge);
        header.Controls.Add(_ipLabel);
        header.Controls.Add(_taglineLabel);
        header.Controls.Add(_titleLabel);
        if (_logoBox is not null)
            header.Controls.Add(_logoBox);
        return header;
    }

    private GroupBox BuildPrintersGroup()
    {
        var group = new GroupBox
        {
            Text = "  Impressoras  ",
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 4, 12, 8)
        };
        UiTheme.StyleGroupBox(group);

        var toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 44,
            Padding = new Padding(0, 0, 0, 8),
            WrapContents = false
        };

        _btnStart.Text = "▶  Iniciar servidores";
        _btnStart.AutoSize = true;
        _btnStop.Text = "⏹  Parar servidores";
        _btnStop.AutoSize = true;
        _btnAdd.Text = "➕  Adicionar";
        _btnAdd.AutoSize = true;
        _btnRemove.Text = "➖  Remover";
        _btnRemove.AutoSize = true;
        UiTheme.StylePrimaryButton(_btnStart);
        UiTheme.StyleSecondaryButton(_btnStop);
        UiTheme.StyleSecondaryButton(_btnAdd);
        UiTheme.StyleSecondaryButton(_btnRemove);

        toolbar.Controls.AddRange(new Control[] { _btnStart, _btnStop, _btnAdd, _btnRemove });

        _grid.Dock = DockStyle.Fill;
        // With auto-generation off, only the four columns below appear. Each DataPropertyName ties
        // a column to a PrinterEndpoint property.
        _grid.AutoGenerateColumns = false;
        _grid.AllowUserToAddRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
        UiTheme.StyleDataGrid(_grid);

        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Alias",
            HeaderText = "Apelido",
            DataPropertyName = "Alias",
            FillWeight = 120,
            MinimumWidth = 150
        });
        // Its items are filled by PopulatePrinterComboColumn. A bound value that is not among the
        // items raises DataError, which OnGridDataError handles.
        _grid.Columns.Add(new DataGridViewComboBoxColumn
        {
            Name = "WindowsPrinterName",
            HeaderText = "Impressora Windows",
            DataPropertyName = "WindowsPrinterName",
            FillWeight = 260,
            MinimumWidth = 280
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Port",
            HeaderText = "Porta TCP",
            DataPropertyName = "Port",
            FillWeight = 80,
            MinimumWidth = 110
        });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            Name = "Enabled",
            HeaderText = "Ativa",
            DataPropertyName = "Enabled",
            FillWeight = 60,
            MinimumWidth = 70
        });

        var options = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 64,
            Padding = new Padding(0, 6, 0, 0),
            WrapContents = true
        };

        _chkStartWithWindows.Text = "Iniciar com o Windows";
        _chkStartWithWindows.AutoSize = true;
        _chkStartWithWindows.Margin = new Padding(0, 4, 20, 0);
        _chkAutoStart.Text = "Iniciar servidores ao abrir";
        _chkAutoStart.AutoSize = true;
        _chkAutoStart.Margin = new Padding(0, 4, 20, 0);
        _chkTray.Text = "Minimizar para bandeja ao fechar";
        _chkTray.AutoSize = true;
        _chkTray.Margin = new Padding(0, 4, 20, 0);
        _chkArchive.Text = "Arquivar jobs em C:\\impressoes";
        _chkArchive.AutoSize = true;
        _chkArchive.Margin = new Padding(0, 4, 0, 0);

        options.Controls.AddRange(new Control[] { _chkStartWithWindows, _chkAutoStart, _chkTray, _chkArchive });

        var gridPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(0, 4, 0, 0)
        };
        gridPanel.Controls.Add(_grid);

        var content = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 0, 12, 0)
        };
        // Same reverse-order docking: the fill panel is added first, so the options strip (bottom)
        // and toolbar (top) are laid out before it.
        content.Controls.Add(gridPanel);
        content.Controls.Add(options);
        content.Controls.Add(toolbar);

        group.Controls.Add(content);
        return group;
    }

    private GroupBox BuildLogGroup()
    {
        var group = new GroupBox
        {
            Text = "  Registro de atividades  ",
            Dock = DockStyle.Bottom,
            Height = 188,
            Padding = new Padding(12, 4, 12, 10)
        };
        UiTheme.StyleGroupBox(group);

        _logBox.Dock = DockStyle.Fill;
        _logBox.Multiline = true;
        _logBox.ReadOnly = true;
        _logBox.ScrollBars = ScrollBars.Vertical;
        UiTheme.StyleLogBox(_logBox);

        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 0, 12, 4),
            BackColor = UiTheme.LogBackground
        };
        panel.Controls.Add(_logBox);

        group.Controls.Add(panel);
        return group;
    }

    private Panel BuildFooter()
    {
        var footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 48,
            BackColor = UiTheme.FooterBackground,
            Padding = new Padding(16, 6, 12, 6)
        };

        var infoPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            WrapContents = false,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 5, 0, 0)
        };

        _footerLabel.Text = "© Lumen Sistemas  ·";
        _footerLabel.ForeColor = Color.FromArgb(160, 174, 192);
        _footerLabel.Font = new Font("Segoe UI", 8.5f);
        _footerLabel.AutoSize = true;
        _footerLabel.Margin = new Padding(0, 2, 6, 0);

        _footerLink.Text = "vendor.example  ·  v" + AppBranding.Version;
        // Only the leading site text is clickable; the version suffix is plain text.
        _footerLink.LinkArea = new LinkArea(0, "vendor.example".Length);
        _footerLink.LinkColor = UiTheme.Brand;
        _footerLink.VisitedLinkColor = UiTheme.BrandHover;
        _footerLink.ActiveLinkColor = UiTheme.BrandHover;
        _footerLink.AutoSize = true;
        _footerLink.Margin = new Padding(0, 2, 0, 0);
        _footerLink.LinkClicked += (_, _) =>
        {
            try
            {
                // UseShellExecute hands the URL to the shell's default handler. Any failure is
                // reported in an information box, not thrown.
                Process.Start(new ProcessStartInfo("https://vendor.example") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Não foi possível abrir o link." + Environment.NewLine + ex.Message,
                    "Diin Print",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        };

        _btnAbout.Text = "Sobre";
        _btnAbout.AutoSize = true;
        _btnAbout.Dock = DockStyle.Right;
        UiTheme.StyleGhostButton(_btnAbout, Color.FromArgb(180, 210, 245));

        infoPanel.Controls.Add(_footerLabel);
        infoPanel.Controls.Add(_footerLink);

        footer.Controls.Add(_btnAbout);
        footer.Controls.Add(infoPanel);
        return footer;
    }

    /// <summary>
    /// Returns null when the asset file is absent. Image.FromFile keeps the file open until the
    /// image is disposed, which Dispose does.
    /// </summary>
    private static PictureBox? TryLoadLogo()
    {
        if (!File.Exists(AssetPaths.Logo))
            return null;

        return new PictureBox
        {
            Image = Image.FromFile(AssetPaths.Logo),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent
        };
    }

    private void WireEvents()
    {
        _btnStart.Click += (_, _) => StartServers();
        _btnStop.Click += (_, _) => StopServers();
        _btnAdd.Click += (_, _) => AddPrinter();
        _btnRemove.Click += (_, _) => RemovePrinter();
        _btnAbout.Click += (_, _) => ShowAbout();
        _grid.DataError += OnGridDataError;
        _grid.CellValueChanged += (_, e) =>
        {
            // A row index of -1 means the header, which holds no printer data.
            if (e.RowIndex < 0)
                return;
            SaveFromUi();
        };
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            // Checkbox and combo cells only raise CellValueChanged once committed. Committing as
            // soon as they turn dirty makes each click or selection save at once, not when the
            // user leaves the cell.
            if (_grid.IsCurrentCellDirty &&
                (_grid.CurrentCell?.OwningColumn is DataGridViewCheckBoxColumn
                 or DataGridViewComboBoxColumn))
            {
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        };
        // This checkbox has its own handler because it also changes the Windows startup
        // registration and may turn on auto-start.
        _chkStartWithWindows.CheckedChanged += OnStartWithWindowsChanged;
        _chkAutoStart.CheckedChanged += (_, _) => SaveFromUi();
        _chkTray.CheckedChanged += (_, _) => SaveFromUi();
        _chkArchive.CheckedChanged += (_, _) => SaveFromUi();
        FormClosing += OnFormClosing;
    }

    private void ShowAbout()
    {
        using var about = new AboutForm();
        about.ShowDialog(this);
    }

    /// <summary>
    /// Logs the error and suppresses the exception. Repair is only attempted for the printer-name
    /// column on a valid row bound to a PrinterEndpoint.
    /// </summary>
    private void OnGridDataError(object? sender, DataGridViewDataErrorEventArgs e)
    {
        _log.Warning($"DataGridView DataError (linha {e.RowIndex}, coluna {e.ColumnIndex}): {e.Exception?.Message}");
        e.ThrowException = false;

        if (e.ColumnIndex < 0 || _grid.Columns[e.ColumnIndex].Name != "WindowsPrinterName" || e.RowIndex < 0)
            return;

        if (_grid.Rows[e.RowIndex].DataBoundItem is not PrinterEndpoint row)
            return;

        // First try keeping the configured name by adding it to the combo. If it is non-blank and
        // now listed, the row is left as is.
        EnsurePrinterNameInCombo(row.WindowsPrinterName);
        if (!string.IsNullOrWhiteSpace(row.WindowsPrinterName) && ComboContainsPrinter(row.WindowsPrinterName))
            return;

        // Otherwise the first installed printer is used, or an empty string when none is
        // installed. For example, a blank name with printers "A" and "B" installed becomes "A". A
        // row already holding the fallback is not touched.
        var fallback = GetInstalledPrinterNames().FirstOrDefault() ?? string.Empty;
        if (!string.Equals(row.WindowsPrinterName, fallback, StringComparison.Ordinal))
        {
            _log.Warning($"Impressora configurada '{row.WindowsPrinterName}' indisponível; usando '{fallback}'.");
            row.WindowsPrinterName = fallback;
            EnsurePrinterNameInCombo(fallback);
            // The row is repainted so the replaced name shows without further interaction.
            _grid.InvalidateRow(e.RowIndex);
        }
    }

    private void LoadSettingsToUi()
    {
        _settings = _settingsStore.Load();
        // The bridge reads the settings through the same store, so it reloads alongside this copy.
        _bridge.LoadSettings();

        BindPrintersGrid();

        _loadingSettings = true;
        try
        {
            _chkStartWithWindows.Checked = _settings.StartWithWindows;
            _chkAutoStart.Checked = _settings.AutoStartServers;
            _chkTray.Checked = _settings.MinimizeToTrayOnClose;
            _chkArchive.Checked = _settings.SaveJobArchive;
        }
        finally
        {
            _loadingSettings = false;
        }

        try
        {
            // Re-applies the stored startup choice to Windows. A failure is only logged, so the
            // window still opens.
            _windowsStartup.SetEnabled(_settings.StartWithWindows);
        }
        catch (Exception ex)
        {
            _log.Warning($"Não foi possível sincronizar a inicialização com o Windows: {ex.Message}");
        }

        UpdateServerUi();
    }

    private void BindPrintersGrid()
    {
        // Detaching first empties the grid, so the combo items are rebuilt with no bound rows. The
        // new BindingSource then shows the current list, including printers just added or removed.
        _grid.DataSource = null;

        PopulatePrinterComboColumn();
        // Adds any configured name the previous step did not place in the combo.
        EnsureConfiguredPrintersInCombo();

        _grid.DataSource = new BindingSource { DataSource = _settings.Printers };
    }

    private void PopulatePrinterComboColumn()
    {
        if (_grid.Columns["WindowsPrinterName"] is not DataGridViewComboBoxColumn combo)
            return;

        combo.DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton;
        combo.FlatStyle = FlatStyle.Flat;

        // Merges installed and configured names, drops case-insensitive duplicates and sorts them.
        // Installed names come first in the merge, so their spelling wins: installed "HP" with
        // configured "hp" and "Zebra" gives "HP", "Zebra".
        var names = GetInstalledPrinterNames()
            .Concat(_settings.Printers.Select(p => p.WindowsPrinterName).Where(n => !string.IsNullOrWhiteSpace(n)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();

        combo.Items.Clear();
        foreach (var name in names)
            combo.Items.Add(name);
    }

    private void EnsureConfiguredPrintersInCombo()
    {
        foreach (var printer in _settings.Printers.Where(p => !string.IsNullOrWhiteSpace(p.WindowsPrinterName)))
            EnsurePrinterNameInCombo(printer.WindowsPrinterName);
    }

    /// <summary>
    /// Blank names and names already present, compared without case, are ignored. Each added name
    /// is logged.
    /// </summary>
    private void EnsurePrinterNameInCombo(string printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
            return;

        if (_grid.Columns["WindowsPrinterName"] is not DataGridViewComboBoxColumn combo)
            return;

        if (ComboContainsPrinter(printerName))
            return;

        combo.Items.Add(printerName);
        _log.Info($"Impressora '{printerName}' mantida no combo (não está em InstalledPrinters).");
    }

    /// <summary>
    /// Compares by each item's string form, ignoring case. Returns false when the column is not a
    /// combo column.
    /// </summary>
    private bool ComboContainsPrinter(string printerName)
    {
        if (_grid.Columns["WindowsPrinterName"] is not DataGridViewComboBoxColumn combo)
            return false;

        return combo.Items.Cast<object>()
            .Select(o => o?.ToString() ?? string.Empty)
            .Any(name => string.Equals(name, printerName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Queries the system's installed printers on every call. Callers take the first entry as a
    /// default.
    /// </summary>
    private static IEnumerable<string> GetInstalledPrinterNames()
    {
        return PrinterSettings.InstalledPrinters.Cast<string>();
    }

    /// <summary>
    /// Only the checkbox options are copied here; printer rows are already in _settings through the
    /// binding. The bridge reloads after each save.
    /// </summary>
    private void SaveFromUi()
    {
        if (_loadingSettings)
            return;

        _settings.StartWithWindows = _chkStartWithWindows.Checked;
        _settings.AutoStartServers = _chkAutoStart.Checked;
        _settings.MinimizeToTrayOnClose = _chkTray.Checked;
        _settings.SaveJobArchive = _chkArchive.Checked;

        _settingsStore.Save(_settings);
        _bridge.LoadSettings();
    }

    private void OnStartWithWindowsChanged(object? sender, EventArgs e)
    {
        if (_loadingSettings)
            return;

        var enable = _chkStartWithWindows.Checked;
        try
        {
            // The registration is changed before anything is saved. If it throws, the auto-start
            // checkbox has not yet been touched.
            _windowsStartup.SetEnabled(enable);

            if (enable && !_chkAutoStart.Checked)
            {
                // Setting this checkbox fires its own handler, which saves once before the
                // explicit save below.
                _chkAutoStart.Checked = true;
                _log.Info("Início automático completo ativado: Diin Print e servidores iniciarão com o Windows.");
            }

            SaveFromUi();
        }
        catch (Exception ex)
        {
            // The checkbox is reverted under the guard so this handler does not run again. The
            // reverted state is then saved, so the file matches the screen.
            _loadingSettings = true;
            _chkStartWithWindows.Checked = !enable;
            _loadingSettings = false;
            SaveFromUi();
            MessageBox.Show(
                "Não foi possível alterar a inicialização com o Windows." + Environment.NewLine + ex.Message,
                "Diin Print",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    private void AddPrinter()
    {
        var defaultName = GetInstalledPrinterNames().FirstOrDefault() ?? string.Empty;
        // The alias number is the list count plus one: with two printers, the new one is
        // "Impressora 3". The new row starts on port 9100 and the first installed printer.
        var nextIndex = _settings.Printers.Count + 1;

        var printer = new PrinterEndpoint
        {
            Alias = $"Impressora {nextIndex}",
            WindowsPrinterName = defaultName,
            Port = 9100,
            Enabled = true
        };

        _settings.Printers.Add(printer);
        // Rebinding refreshes the grid from the changed list before saving.
        BindPrintersGrid();
        SaveFromUi();
    }

    private void RemovePrinter()
    {
        // Does nothing when no row is current.
        if (_grid.CurrentRow?.DataBoundItem is not PrinterEndpoint printer)
            return;

        _settings.Printers.Remove(printer);
        BindPrintersGrid();
        SaveFromUi();
    }

    private void StartServers()
    {
        // Saving first makes the bridge start with what is on screen. The status UI is only
        // updated when the start succeeds.
        SaveFromUi();
        try
        {
            _bridge.StartWithCurrentSettings();
            UpdateServerUi();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Diin Print", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void StopServers()
    {
        _bridge.Stop();
        UpdateServerUi();
    }

    /// <summary>
    /// A failure only writes a log warning, with no dialog, so a start at launch without a visible
    /// window does not block on a message box.
    /// </summary>
    private void TryAutoStart(bool hideToTray = false)
    {
        try
        {
            _bridge.StartWithCurrentSettings();
            UpdateServerUi();

            if (hideToTray)
                HideToTray();
            else if (!_startMinimized)
                EnsureMainWindowVisible();
        }
        catch (Exception ex)
        {
            _log.Warning($"Auto-start não realizado: {ex.Message}");
        }
    }

    /// <summary>
    /// Does nothing when started minimized, so auto-start in that mode keeps the window hidden.
    /// </summary>
    private void EnsureMainWindowVisible()
    {
        if (_startMinimized)
            return;

        ShowInTaskbar = true;
        Opacity = 1;
        if (!Visible)
            Show();
        WindowState = FormWindowState.Normal;
        BringToFront();
        Activate();
    }

    private void UpdateServerUi()
    {
        // The start and stop buttons are always in opposite enabled states. The badge gets a
        // translucent green or amber tint that matches the dot.
        var running = _bridge.IsRunning;
        _btnStart.Enabled = !running;
        _btnStop.Enabled = running;
        _statusLabel.Text = running ? "Em execução" : "Parado";
        _statusDot.BackColor = running ? UiTheme.Success : UiTheme.Warning;
        _statusBadge.BackColor = running
            ? Color.FromArgb(48, 34, 197, 94)
            : Color.FromArgb(48, 245, 158, 11);
    }

    private void RefreshNetworkInfo()
    {
        var ips = NetworkInfoService.GetLocalIPv4Addresses();
        if (ips.Count == 0)
        {
            _ipLabel.Text = "IP local: não detectado — verifique a conexão de rede";
            return;
        }

        // Each local address gets port 9100 regardless of the ports configured in the grid. For
        // example, two addresses A and B give "A:9100   ·   B:9100".
        var text = string.Join("   ·   ", ips.Select(ip => $"{ip}:9100"));
        _ipLabel.Text = $"Configure no PDV+:  {text}";
    }

    /// <summary>
    /// Changed may fire from any thread. Before the window handle exists, calls from other threads
    /// are dropped and UI-thread calls write directly. Once the handle exists, off-thread calls are
    /// queued with BeginInvoke and run again on the UI thread.
    /// </summary>
    private void RefreshLogs()
    {
        if (!IsHandleCreated)
        {
            if (InvokeRequired)
                return;
            ApplyLogText();
            return;
        }

        if (InvokeRequired)
        {
            BeginInvoke(new Action(RefreshLogs));
            return;
        }

        ApplyLogText();
    }

    private void ApplyLogText()
    {
        // The whole text is rebuilt from all entries on each change, then the caret moves to the
        // end so the newest line is visible.
        _logBox.Text = string.Join(Environment.NewLine, _log.Entries);
        _logBox.SelectionStart = _logBox.TextLength;
        _logBox.ScrollToCaret();
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_allowClose)
            return;

        // A close by the user only hides to the tray, unless ExitApplication has set _allowClose or
        // the tray option is off. A log off or shutdown always closes.
        if (_settings.MinimizeToTrayOnClose && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            HideToTray();
        }
    }

    private void HideToTray()
    {
        Hide();
        // The balloon is requested for 2000 milliseconds to tell the user the app is still
        // running.
        _trayIcon.ShowBalloonTip(
            2000,
            "Diin Print",
            "Aplicativo em execução na bandeja do sistema.",
            ToolTipIcon.Info);
    }

    /// <summary>
    /// Unlike EnsureMainWindowVisible, this ignores _startMinimized. It also restores the taskbar
    /// entry and opacity that a minimized start turned off.
    /// </summary>
    private void ShowFromTray()
    {
        ShowInTaskbar = true;
        Opacity = 1;
        Show();
        WindowState = FormWindowState.Normal;
        BringToFront();
        Activate();
    }

    private void ExitApplication()
    {
        // Set before Application.Exit so OnFormClosing does not cancel the close. The icon is
        // hidden before being disposed so it leaves the notification area.
        _allowClose = true;
        _bridge.Dispose();
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        Application.Exit();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _bridge.Dispose();
            _trayIcon.Dispose();
            _trayMenu.Dispose();
            // The logo image is disposed before its box, releasing the file it was loaded from.
            _logoBox?.Image?.Dispose();
            _logoBox?.Dispose();
        }

        base.Dispose(disposing);
    }
}
