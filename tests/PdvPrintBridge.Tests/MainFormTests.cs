/*
 * Drives MainForm through its private fields by reflection. The tests check that the header, grid
 * and option boxes reflect the saved settings and that edits are written back to the settings file
 * at once. The constructor resets the file to defaults before each test, and most tests then save
 * their own settings before Open builds and shows the window. Tray behaviour is checked by closing
 * the window and using the tray menu items. The About test uses a UI timer to act inside the
 * dialog, because the assertions after the click expect it to be finished by then.
 */
using System.Reflection;
using PdvPrintBridge.Models;
using PdvPrintBridge.Services;
using Xunit;
using static PdvPrintBridge.Tests.TestSupport;

namespace PdvPrintBridge.Tests;

public sealed class MainFormTests
{
    /// <summary>
    /// xUnit creates a new instance per test, so this reset runs before every test and also creates
    /// the settings folder that the unreadable-file test writes into.
    /// </summary>
    public MainFormTests() => SaveSettings(new AppSettings());

    [Fact]
    public void Starts_with_header_grid_options_and_the_saved_settings()
    {
        SaveSettings(new AppSettings
        {
            MinimizeToTrayOnClose = true,
            Printers = { Endpoint("Termica80", 9101) }
        });

        using var form = Open();

        Assert.Equal("Diin Print", Field<Label>(form, "_titleLabel").Text);
        Assert.Equal("Parado", Field<Label>(form, "_statusLabel").Text);
        // The label lists each detected IPv4 address with port 9100, even though the saved
        // endpoint uses 9101, and shows a not-detected text when there are no addresses.
        var ipText = Field<Label>(form, "_ipLabel").Text;
        var ips = NetworkInfoService.GetLocalIPv4Addresses();
        Assert.DoesNotContain("127.0.0.1", ipText);
        if (ips.Count == 0)
            Assert.Contains("não detectado", ipText);
        else
            Assert.All(ips, ip => Assert.Contains($"{ip}:9100", ipText));
        var grid = Field<DataGridView>(form, "_grid");
        // Columns appear in the same order as the PrinterEndpoint properties.
        Assert.Equal(new[] { "Alias", "WindowsPrinterName", "Port", "Enabled" }, grid.Columns.Cast<DataGridViewColumn>().Select(c => c.Name));
        // Endpoint sets the alias to Caixa; Termica80 is the Windows printer name.
        Assert.Equal("Caixa", grid.Rows.Cast<DataGridViewRow>().Single().Cells["Alias"].Value);
        Assert.Equal(9101, grid.Rows[0].Cells["Port"].Value);
        Assert.True(Field<CheckBox>(form, "_chkTray").Checked);
        // SaveJobArchive was not set, so the archive box stays unchecked.
        Assert.False(Field<CheckBox>(form, "_chkArchive").Checked);
    }

    [Fact]
    public void An_unreadable_settings_file_opens_with_defaults()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppBranding.AppName, "settings.json");
        // The folder exists because the constructor saved settings; this replaces that file with
        // invalid JSON.
        File.WriteAllText(path, "{ not json");

        using var form = Open();

        // The defaults have no printers and every option off.
        Assert.Empty(Field<DataGridView>(form, "_grid").Rows);
        Assert.False(Field<CheckBox>(form, "_chkTray").Checked);
    }

    [Fact]
    public void Adicionar_adds_a_numbered_row_and_Remover_removes_the_selected_one()
    {
        using var form = Open();
        var grid = Field<DataGridView>(form, "_grid");

        // Each click saves at once, which is why the settings are read back with the form still
        // open.
        Click(form, "_btnAdd");
        Click(form, "_btnAdd");

        var saved = LoadSettings().Printers;
        Assert.Equal(new[] { "Impressora 1", "Impressora 2" }, saved.Select(p => p.Alias));
        Assert.All(saved, p => Assert.Equal(9100, p.Port));
        // New rows take port 9100 and the first installed printer, so this test needs at least one
        // printer installed.
        Assert.All(saved, p => Assert.Equal(FirstInstalledPrinter(), p.WindowsPrinterName));

        // Remove acts on the row of the current cell, here the first row.
        grid.CurrentCell = grid.Rows[0].Cells["Alias"];
        Click(form, "_btnRemove");

        Assert.Equal("Impressora 2", LoadSettings().Printers.Single().Alias);
        Assert.Single(grid.Rows);
    }

    [Fact]
    public void Row_edits_are_saved_and_a_missing_printer_stays_in_the_combo()
    {
        // Fantasma is not among the installed printers, so the combo has to add it to its items to
        // show the saved value.
        SaveSettings(new AppSettings { Printers = { Endpoint("Fantasma", 9100) } });
        using var form = Open();
        var grid = Field<DataGridView>(form, "_grid");
        var combo = (DataGridViewComboBoxColumn)grid.Columns["WindowsPrinterName"];

        Assert.Contains("Fantasma", combo.Items.Cast<string>());
        Assert.Contains(FirstInstalledPrinter(), combo.Items.Cast<string>());
        Assert.Equal("Fantasma", grid.Rows[0].Cells["WindowsPrinterName"].Value);

        // Every cell assignment is saved straight away; the read-back below happens without
        // closing the form.
        grid.Rows[0].Cells["Alias"].Value = "Balcão";
        grid.Rows[0].Cells["WindowsPrinterName"].Value = "Cozinha";
        grid.Rows[0].Cells["Port"].Value = 9105;
        grid.Rows[0].Cells["Enabled"].Value = false;

        var saved = LoadSettings().Printers.Single();
        Assert.Equal(("Balcão", "Cozinha", 9105, false), (saved.Alias, saved.WindowsPrinterName, saved.Port, saved.Enabled));
    }

    [Fact]
    public void Each_option_is_saved_and_shown_again_by_a_new_window()
    {
        // This window is disposed before the second one opens, so the reopened window can get the
        // options only from the file.
        using (var form = Open())
        {
            Field<CheckBox>(form, "_chkAutoStart").Checked = true;
            Field<CheckBox>(form, "_chkTray").Checked = true;
            Field<CheckBox>(form, "_chkArchive").Checked = true;
        }

        var saved = LoadSettings();
        Assert.True(saved.AutoStartServers && saved.MinimizeToTrayOnClose && saved.SaveJobArchive);

        using var reopened = Open();
        Assert.True(Field<CheckBox>(reopened, "_chkAutoStart").Checked);
        Assert.True(Field<CheckBox>(reopened, "_chkTray").Checked);
        Assert.True(Field<CheckBox>(reopened, "_chkArchive").Checked);
    }

    [Fact]
    public void Closing_hides_to_the_tray_where_Abrir_shows_and_Sair_ends()
    {
        SaveSettings(new AppSettings { MinimizeToTrayOnClose = true });
        using var form = Open();
        var tray = Field<NotifyIcon>(form, "_trayIcon");
        var menu = Field<ContextMenuStrip>(form, "_trayMenu");

        // With the tray option on, closing is cancelled and the window is hidden instead, so it is
        // not disposed and the tray icon appears.
        form.Close();
        Pump();
        Assert.False(form.Visible);
        Assert.False(form.IsDisposed);
        Assert.True(tray.Visible);

        // Tray items are looked up by text, so renaming them breaks these lookups.
        menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Abrir").PerformClick();
        Pump();
        Assert.True(form.Visible);

        // A log off or shutdown is not cancelled by the tray option.
        var logOff = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
        // OnFormClosing is protected, so it is invoked by reflection with a shutdown reason to
        // simulate a log off.
        typeof(Form).GetMethod("OnFormClosing", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, new object[] { logOff });
        Assert.False(logOff.Cancel);

        // Sair really ends the form: the form is disposed and the tray icon is hidden.
        menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Sair").PerformClick();
        Pump();
        Assert.True(form.IsDisposed);
        Assert.False(tray.Visible);
    }

    [Fact]
    public void Sobre_opens_the_dialog_whose_copy_button_puts_the_PIX_digits_on_the_clipboard()
    {
        using var form = Open();
        string? clipboard = null;
        var copiedShown = false;
        // The timer ticks on the UI thread and polls the open forms until the About window
        // appears, then acts inside it and closes it.
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            var about = Application.OpenForms.OfType<AboutForm>().SingleOrDefault();
            if (about is null)
                return;
            timer.Stop();
            Descendants(about).OfType<Button>().Single(b => b.Text == "Copiar chave PIX").PerformClick();
            clipboard = Clipboard.GetText();
            // The confirmation label has to be visible straight after the copy click.
            copiedShown = Descendants(about).OfType<Label>().Single(l => l.Text == "Copiado!").Visible;
            about.Close();
        };
        timer.Start();

        Click(form, "_btnAbout");

        Assert.Equal("12345678000195", clipboard);
        Assert.True(copiedShown);
    }

    /// <summary>
    /// Recursive walk over nested controls, with each parent listed before its children.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
}
