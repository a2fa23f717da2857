/*
 * Holds the central palette and the styling helpers that forms call on their controls, each helper
 * overwriting colours, fonts and flat settings in place. The three button styles share
 * StyleFlatButton for the flat base. They then differ only in fill, text colour, border and hover
 * colour. Surface and LogText are private and reach controls only through ApplyForm, StyleGroupBox
 * and StyleLogBox.
 */
namespace PdvPrintBridge;

/// <summary>
/// Shared colours and control styles: a dark header and footer around a light body, with Brand
/// as the accent and link colour on both.
/// </summary>
internal static class UiTheme
{
    /// <summary>
    /// Also used as the grid's column header background.
    /// </summary>
    public static readonly Color Header = Color.FromArgb(15, 23, 42);
    public static readonly Color Brand = Color.FromArgb(2, 132, 199);
    public static readonly Color BrandHover = Color.FromArgb(3, 105, 161);
    public static readonly Color Ink = Color.FromArgb(30, 41, 59);
    public static readonly Color Muted = Color.FromArgb(100, 116, 139);
    public static readonly Color Line = Color.FromArgb(226, 232, 240);
    public static readonly Color Success = Color.FromArgb(34, 197, 94);
    public static readonly Color Warning = Color.FromArgb(245, 158, 11);
    public static readonly Color LogBackground = Color.FromArgb(17, 24, 39);
    /// <summary>
    /// Same components as Header, kept under its own name.
    /// </summary>
    public static readonly Color FooterBackground = Color.FromArgb(15, 23, 42);

    /// <summary>
    /// Shared body colour for forms and group boxes.
    /// </summary>
    private static readonly Color Surface = Color.FromArgb(241, 245, 249);
    private static readonly Color LogText = Color.FromArgb(203, 213, 225);

    /// <summary>
    /// Child controls without a font of their own inherit the form's font.
    /// </summary>
    public static void ApplyForm(Form form)
    {
        form.BackColor = Surface;
        form.ForeColor = Ink;
        // Each call allocates a new Font that the control then holds.
        form.Font = new Font("Segoe UI", 9f);
    }

    public static void StyleGroupBox(GroupBox group)
    {
        group.BackColor = Surface;
        group.ForeColor = Ink;
        group.Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
    }

    public static void StylePrimaryButton(Button button)
    {
        // Filled Brand button with white text; hovering darkens it to BrandHover.
        StyleFlatButton(button, Brand, Color.White);
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = BrandHover;
    }

    public static void StyleSecondaryButton(Button button)
    {
        // Inverse of the primary style: white fill with Brand text and a one-pixel Brand border.
        StyleFlatButton(button, Color.White, Brand);
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = Brand;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(224, 242, 254);
    }

    public static void StyleGhostButton(Button button, Color foreColor)
    {
        StyleFlatButton(button, Color.Transparent, foreColor);
        button.FlatAppearance.BorderSize = 0;
        // An alpha of 40 out of 255 over the text colour gives a faint tint of that same colour
        // behind the cursor on hover.
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(40, foreColor);
    }

    public static void StyleDataGrid(DataGridView grid)
    {
        grid.BackgroundColor = Color.White;
        grid.BorderStyle = BorderStyle.None;
        grid.GridColor = Line;
        grid.RowHeadersVisible = false;
        // Must be off, or the header colours set below are replaced by the system visual style.
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Header;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        grid.DefaultCellStyle.ForeColor = Ink;
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(224, 242, 254);
        grid.DefaultCellStyle.SelectionForeColor = Ink;
        grid.Font = new Font("Segoe UI", 9f);
        // Applies to rows created from the template after this call.
        grid.RowTemplate.Height = 28;
    }

    public static void StyleLogBox(TextBox box)
    {
        box.BackColor = LogBackground;
        box.ForeColor = LogText;
        box.BorderStyle = BorderStyle.None;
        box.Font = new Font(FontFamily.GenericMonospace, 9f);
    }

    /// <summary>
    /// Common flat base; the public button styles then set border and hover on top of it.
    /// </summary>
    private static void StyleFlatButton(Button button, Color backColor, Color foreColor)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = backColor;
        button.ForeColor = foreColor;
        button.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
        // Adds 10 px left and right and 4 px top and bottom inside the button.
        button.Padding = new Padding(10, 4, 10, 4);
        button.Cursor = Cursors.Hand;
    }
}
