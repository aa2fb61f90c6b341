/*
 * Applies one shared colour and font scheme to a Windows Forms form and every nested control.
 * Apply sets the form colours, then ApplyControlTree walks the control tree depth-first. Each
 * control first gets the ink text colour, which its type can then override, and a few controls are
 * singled out by name. ListViews switch to owner drawing and are wired to the three draw handlers
 * below, which paint headers and rows in the same palette.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SambaPOSExt
{
    internal static class UiStyle
    {
        /// <summary>
        /// Palette shared by the styling pass and the ListView draw handlers.
        /// </summary>
        private static readonly Color Canvas = Color.FromArgb(244, 247, 246);
        private static readonly Color Surface = Color.FromArgb(255, 255, 253);
        private static readonly Color Ink = Color.FromArgb(31, 45, 48);
        private static readonly Color Muted = Color.FromArgb(91, 108, 109);
        private static readonly Color Line = Color.FromArgb(205, 218, 215);
        private static readonly Color Accent = Color.FromArgb(0, 119, 113);
        private static readonly Color AccentLight = Color.FromArgb(224, 241, 237);
        private static readonly Font BodyFont = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
        private static readonly Font GroupFont = new Font("Segoe UI Semibold", 9F, FontStyle.Bold, GraphicsUnit.Point);
        /// <summary>
        /// Monospaced font applied only to the control named textBoxLog.
        /// </summary>
        private static readonly Font LogFont = new Font("Consolas", 8.5F, FontStyle.Regular, GraphicsUnit.Point);

        internal static void Apply(Form form)
        {
            form.BackColor = Canvas;
            form.ForeColor = Ink;
            ApplyControlTree(form);
        }

        private static void ApplyControlTree(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                // Set before the type checks so the type-specific colours below override it.
                control.ForeColor = Ink;

                // The group caption takes the accent colour; its child controls are styled
                // separately by the recursion.
                if (control is GroupBox group)
                {
                    group.BackColor = Surface;
                    group.ForeColor = Accent;
                    group.Padding = new Padding(10, 12, 10, 8);
                }

                if (control is Label label)
                {
                    label.ForeColor = Muted;
                }

                if (control is TextBox textBox)
                {
                    textBox.BackColor = Surface;
                    textBox.ForeColor = Ink;
                    textBox.BorderStyle = BorderStyle.FixedSingle;
                    // The log box gets a dark background with light monospace text instead of the
                    // usual surface colours.
                    if (textBox.Name == "textBoxLog")
                    {
                        textBox.BackColor = Color.FromArgb(35, 50, 50);
                        textBox.ForeColor = Color.FromArgb(220, 235, 231);
                        textBox.Font = LogFont;
                    }
                }

                if (control is ComboBox combo)
                {
                    combo.BackColor = Surface;
                    combo.ForeColor = Ink;
                    combo.FlatStyle = FlatStyle.Flat;
                }

                if (control is ListView list)
                {
                    list.BackColor = Surface;
                    list.ForeColor = Ink;
                    list.BorderStyle = BorderStyle.FixedSingle;
                    list.GridLines = true;
                    list.FullRowSelect = true;
                    list.HideSelection = false;
                    // With OwnerDraw on, the handlers attached here do the header and row
                    // painting.
                    list.OwnerDraw = true;
                    list.DrawColumnHeader += DrawColumnHeader;
                    list.DrawItem += DrawItem;
                    list.DrawSubItem += DrawSubItem;
                }

                if (control is Button button)
                {
                    button.FlatStyle = FlatStyle.Flat;
                    button.FlatAppearance.BorderSize = 1;
                    button.FlatAppearance.BorderColor = Line;
                    button.BackColor = Surface;
                    button.ForeColor = Accent;
                    button.Cursor = Cursors.Hand;
                    button.UseVisualStyleBackColor = false;
                    // These named buttons are filled with the accent colour and white text; every
                    // other button stays outlined.
                    if (button.Name == "buttonSyncThis" || button.Name == "buttonSyncSelected" || button.Name == "buttonSave" || button.Name == "buttonTest" || button.Name == "buttonAPITest" || button.Name == "buttonManualMerge" || button.Name == "buttonPendingTables")
                    {
                        button.BackColor = Accent;
                        button.ForeColor = Color.White;
                        button.FlatAppearance.BorderColor = Accent;
                    }
                }

                if (control is MenuStrip menu)
                {
                    menu.BackColor = Ink;
                    menu.ForeColor = Color.White;
                    menu.RenderMode = ToolStripRenderMode.System;
                }

                // Recurses into every control, not only obvious containers, so controls nested in
                // panels and group boxes are styled too.
                ApplyControlTree(control);
            }
        }

        private static void DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            using (SolidBrush background = new SolidBrush(Ink))
            {
                e.Graphics.FillRectangle(background, e.Bounds);
            }

            using (SolidBrush foreground = new SolidBrush(Color.White))
            using (StringFormat format = new StringFormat())
            {
                format.LineAlignment = StringAlignment.Center;
                e.Graphics.DrawString(e.Header.Text, e.Font, foreground, e.Bounds, format);
            }
        }

        private static void DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            // Row text is painted in DrawSubItem; this handler only draws the default background
            // when the item has exactly one sub-item.
            if (e.Item.SubItems.Count == 1)
            {
                e.DrawBackground();
            }
        }

        private static void DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            ListViewItem item = e.Item;
            // Selected rows use the light accent background with accent text.
            Color background = item.Selected ? AccentLight : Surface;
            Color foreground = item.Selected ? Accent : Ink;

            using (SolidBrush backgroundBrush = new SolidBrush(background))
            {
                e.Graphics.FillRectangle(backgroundBrush, e.Bounds);
            }

            using (SolidBrush foregroundBrush = new SolidBrush(foreground))
            using (StringFormat format = new StringFormat())
            {
                format.Trimming = StringTrimming.EllipsisCharacter;
                format.FormatFlags = StringFormatFlags.NoWrap;
                format.LineAlignment = StringAlignment.Center;
                // Text alignment follows the column header's TextAlign.
                format.Alignment = e.Header.TextAlign == HorizontalAlignment.Right
                    ? StringAlignment.Far
                    : e.Header.TextAlign == HorizontalAlignment.Center
                        ? StringAlignment.Center
                        : StringAlignment.Near;
                // Insets the text 4 pixels on each side and keeps the width non-negative for very
                // narrow columns.
                Rectangle bounds = new Rectangle(e.Bounds.X + 4, e.Bounds.Y, Math.Max(0, e.Bounds.Width - 8), e.Bounds.Height);
                e.Graphics.DrawString(e.SubItem.Text, e.SubItem.Font, foregroundBrush, bounds, format);
            }
        }
    }
}
