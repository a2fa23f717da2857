/*
 * Builds the About dialog entirely in code: a header strip with an optional logo, a scrollable
 * middle with the product text, an optional mascot image and a PIX contribution section, and a
 * footer with a Close button and a brief "Copiado!" notice. Images are added only when their files
 * exist under the assets folder, so the dialog still opens without them. The copy button puts the
 * PIX key on the clipboard and shows the notice, and a two-second timer hides it again. On Load
 * the client size is recomputed from the laid-out content, and Dispose releases the timer and the
 * loaded images.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace PdvPrintBridge;

internal sealed class AboutForm : Form
{
    /// <summary>
    /// Null when the logo file is absent; kept as a field so Dispose can release the box and its
    /// image.
    /// </summary>
    private readonly PictureBox? _logoBox;
    private readonly PictureBox? _mascotBox;
    /// <summary>
    /// Hidden until CopyPixKey succeeds; _copiedTimer hides it again.
    /// </summary>
    private readonly Label _copiedLabel;
    private readonly System.Windows.Forms.Timer _copiedTimer;

    public AboutForm()
    {
        Text = "Sobre — Diin Print";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        // The pixel sizes in this form are written for 96 DPI, and WinForms scales them by the
        // ratio of the actual DPI to 96, so at 144 DPI the 100x34 Close button becomes about
        // 150x51.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        BackColor = Color.White;
        ForeColor = UiTheme.Ink;
        Font = new Font("Segoe UI", 9F);
        Icon = AppIconFactory.Create();
        Padding = new Padding(0);
        MinimumSize = new Size(560, 520);

        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 56,
            BackColor = UiTheme.Header
        };

        _logoBox = TryLoadImage(AssetPaths.Logo, new Size(140, 36), new Point(20, 10));
        if (_logoBox is not null)
        {
            header.Controls.Add(_logoBox);
        }

        var footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            Padding = new Padding(20, 10, 20, 12),
            BackColor = Color.White
        };

        _copiedLabel = new Label
        {
            Text = "Copiado!",
            ForeColor = UiTheme.Success,
            Font = new Font("Segoe UI Semibold", 8.5F, FontStyle.Bold),
            AutoSize = true,
            Visible = false,
            Anchor = AnchorStyles.Left | AnchorStyles.Bottom,
            Location = new Point(20, 18)
        };
        footer.Controls.Add(_copiedLabel);

        var close = new Button
        {
            Text = "Fechar",
            DialogResult = DialogResult.OK,
            Size = new Size(100, 34),
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        UiTheme.StylePrimaryButton(close);
        footer.Controls.Add(close);

        // The footer still has its initial width here, so this position is provisional; the Resize
        // handler re-places the button 20 px from the right edge whenever docking or the Load
        // resize changes the footer width.
        close.Location = new Point(footer.ClientSize.Width - close.Width - 20, 10);

        footer.Resize += (_, _) =>
        {
            close.Location = new Point(footer.ClientSize.Width - close.Width - 20, 10);
        };

        var scroll = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24, 16, 24, 8),
            AutoScroll = true,
            BackColor = Color.White
        };

        // The 300-px maximum width makes the text column wrap so the mascot fits beside it in
        // topRow; a height of 0 leaves the height unbounded.
        var body = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MaximumSize = new Size(300, 0),
            Margin = new Padding(0),
            Padding = new Padding(0)
        };

        body.Controls.Add(MakeLabel(
            "Diin Print",
            font: new Font("Segoe UI Semibold", 16F, FontStyle.Bold),
            foreColor: UiTheme.Brand,
            bottom: 4));

        body.Controls.Add(MakeLabel(
            "USB → Rede TCP 9100 para o PDV+",
            foreColor: UiTheme.Muted,
            bottom: 14));

        body.Controls.Add(MakeLabel($"Versão {AppBranding.Version}", bottom: 6));

        body.Controls.Add(MakeLabel(
            "Desenvolvido por ELRAVIA Soluções Digitais",
            bottom: 14));

        // Limited to 280 px so this long sentence wraps inside the 300-px column.
        body.Controls.Add(MakeLabel(
            "Ponte local que expõe impressoras USB do Windows como destinos TCP/IP (porta 9100), permitindo impressão de comandas pelo PDV+ na rede.",
            maxWidth: 280,
            bottom: 10));

        var website = new LinkLabel
        {
            Text = "elravia.app",
            AutoSize = true,
            LinkColor = UiTheme.Brand,
            VisitedLinkColor = UiTheme.BrandHover,
            Margin = new Padding(0, 0, 0, 0)
        };
        website.LinkClicked += (_, _) => OpenUrl(AppBranding.WebsiteUrl);
        body.Controls.Add(website);

        // No location is given because topRow, a flow panel, positions the mascot itself.
        _mascotBox = TryLoadImage(AssetPaths.Mascot, new Size(180, 220), Point.Empty);
        if (_mascotBox is not null)
        {
            _mascotBox.SizeMode = PictureBoxSizeMode.Zoom;
            _mascotBox.Margin = new Padding(12, 0, 0, 0);
        }

        var topRow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        topRow.Controls.Add(body);

        if (_mascotBox is not null)
        {
            topRow.Controls.Add(_mascotBox);
        }

        var contribution = BuildContributionSection();
        contribution.Dock = DockStyle.Top;
        contribution.Margin = new Padding(0, 12, 0, 0);

        // Controls docked to the top stack in reverse order of addition, so adding contribution
        // first places topRow above it.
        scroll.Controls.Add(contribution);
        scroll.Controls.Add(topRow);

        // The same rule applies here: header is added last so it docks first, then footer, and
        // scroll, added first, fills what is left.
        Controls.Add(scroll);
        Controls.Add(footer);
        Controls.Add(header);

        AcceptButton = close;

        _copiedTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        _copiedTimer.Tick += (_, _) =>
        {
            _copiedTimer.Stop();
            _copiedLabel.Visible = false;
        };

        // Sizing waits for Load, when the controls exist and have been scaled, so the
        // PreferredSize values read in FitClientSizeToContent are current.
        Load += (_, _) => FitClientSizeToContent(header, footer, topRow, contribution);
    }

    /// <summary>
    /// Forces layout first so PreferredSize is up to date, then sets the height to header plus
    /// footer plus both content blocks plus fixed padding, at least 540, and the width to topRow
    /// plus 48 for the scroll panel's 24-px side padding, at least 560. Example: topRow 490x240 and
    /// contribution 300 high give bodyHeight 568, height 56+56+568+8 = 688 and width max(560, 538)
    /// = 560.
    /// </summary>
    private void FitClientSizeToContent(Panel header, Panel footer, Control topRow, Control contribution)
    {
        PerformLayout();
        topRow.PerformLayout();
        contribution.PerformLayout();

        var bodyHeight = topRow.PreferredSize.Height + contribution.PreferredSize.Height + 28;
        var totalHeight = header.Height + footer.Height + bodyHeight + 8;
        var contentWidth = Math.Max(560, topRow.PreferredSize.Width + 48);

        ClientSize = new Size(contentWidth, Math.Max(totalHeight, 540));
    }

    /// <summary>
    /// Returns an auto-sized top-down column holding a 1-px divider, a heading, a wrapping
    /// explanation, the formatted key and a button wired to CopyPixKey; the caller sets its Dock
    /// and Margin.
    /// </summary>
    private FlowLayoutPanel BuildContributionSection()
    {
        var panel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(0, 8, 0, 0),
            Margin = new Padding(0)
        };

        panel.Controls.Add(new Panel
        {
            BackColor = UiTheme.Line,
            Size = new Size(470, 1),
            Margin = new Padding(0, 4, 0, 12)
        });

        panel.Controls.Add(MakeLabel(
            "Gostou? Ajude o projeto",
            font: new Font("Segoe UI Semibold", 10F, FontStyle.Bold),
            foreColor: UiTheme.Ink,
            bottom: 4));

        panel.Controls.Add(MakeLabel(
            "Se o Diin Print te ajuda no dia a dia, você pode contribuir com qualquer valor via PIX.",
            foreColor: UiTheme.Muted,
            maxWidth: 470,
            bottom: 10));

        var cnpj = MakeLabel(
            $"Chave PIX (CNPJ): {AppBranding.PixKeyCnpjDisplay}",
            font: new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold),
            foreColor: UiTheme.Ink,
            bottom: 8);
        panel.Controls.Add(cnpj);

        var copy = new Button
        {
            Text = "Copiar chave PIX",
            AutoSize = true,
            MinimumSize = new Size(150, 32),
            Margin = new Padding(0, 0, 0, 4)
        };
        UiTheme.StyleSecondaryButton(copy);
        copy.Click += (_, _) => CopyPixKey();
        panel.Controls.Add(copy);

        return panel;
    }

    /// <summary>
    /// Creates an auto-sized label that has only a bottom margin. A null font keeps the inherited
    /// font, a null color falls back to UiTheme.Ink, and a maxWidth of 0 sets no wrap limit, while
    /// a positive value makes the text wrap at that width.
    /// </summary>
    private static Label MakeLabel(
        string text,
        Font? font = null,
        Color? foreColor = null,
        int maxWidth = 0,
        int bottom = 0)
    {
        var label = new Label
        {
            Text = text,
            AutoSize = true,
            ForeColor = foreColor ?? UiTheme.Ink,
            Margin = new Padding(0, 0, 0, bottom)
        };

        if (font is not null)
        {
            label.Font = font;
        }

        if (maxWidth > 0)
        {
            label.MaximumSize = new Size(maxWidth, 0);
        }

        return label;
    }

    /// <summary>
    /// Copies the unformatted key rather than the display form. Calling Stop before Start restarts
    /// the two-second countdown, so repeated clicks keep the notice visible until two seconds after
    /// the last click. Any clipboard failure is shown in a message box and leaves the notice
    /// hidden.
    /// </summary>
    private void CopyPixKey()
    {
        try
        {
            Clipboard.SetText(AppBranding.PixKeyCnpj);
            _copiedLabel.Visible = true;
            _copiedTimer.Stop();
            _copiedTimer.Start();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Não foi possível copiar a chave PIX.{Environment.NewLine}{ex.Message}",
                AppBranding.AppName,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Returns null when the file is absent so callers can skip the image; the caller owns the
    /// returned box and its Image.
    /// </summary>
    private static PictureBox? TryLoadImage(string path, Size size, Point location)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        return new PictureBox
        {
            Image = Image.FromFile(path),
            Size = size,
            Location = location,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent
        };
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the shell, which opens it in the default browser;
            // any failure is shown in a message box and does not propagate.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Não foi possível abrir o link.{Environment.NewLine}{ex.Message}",
                AppBranding.AppName,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Each image is disposed before its box, and the timer is stopped so no Tick runs after
    /// disposal.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _copiedTimer.Stop();
            _copiedTimer.Dispose();
            _mascotBox?.Image?.Dispose();
            _mascotBox?.Dispose();
            _logoBox?.Image?.Dispose();
            _logoBox?.Dispose();
        }

        base.Dispose(disposing);
    }
}
