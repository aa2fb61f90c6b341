/*
 * Builds a fixed-size dialog with up to three printer slots. Each slot has an enable box, a
 * Windows printer name that can be picked or typed, and a copy count from 1 to 20. The constructor
 * lays out one grid row per slot from the caller's arrays. Save_Click checks the rows, copies the
 * control values into EnabledPrinters, PrinterJobs and Copies, and closes with OK. Callers should
 * read those properties only after ShowDialog returns OK.
 */
using System;
using System.Windows.Forms;

namespace SambaPOSExt
{
    internal sealed class MergePrintSettingsForm : Form
    {
        private readonly CheckBox[] enabledBoxes;
        private readonly ComboBox[] printerBoxes;
        private readonly NumericUpDown[] copyBoxes;
        internal bool[] EnabledPrinters { get; private set; }
        internal string[] PrinterJobs { get; private set; }
        internal int[] Copies { get; private set; }

        /// <summary>
        /// The slot count follows the length of enabled, clamped to 1 through 3: a length of 5
        /// gives 3 rows and a length of 2 gives 2. jobs and copies are indexed with the same count,
        /// so they need at least that many entries.
        /// </summary>
        internal MergePrintSettingsForm(string[] printers, bool[] enabled, string[] jobs, int[] copies,
            string title = "Dine-in / Merge Printer Setup")
        {
            int count = Math.Max(1, Math.Min(3, enabled == null ? 0 : enabled.Length));
            enabledBoxes = new CheckBox[count]; printerBoxes = new ComboBox[count]; copyBoxes = new NumericUpDown[count];
            Text = title; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
            // The height grows by 32 pixels per slot, so three slots give a client height of 159 +
            // 96 = 255.
            MaximizeBox = false; MinimizeBox = false; ClientSize = new System.Drawing.Size(650, 159 + count * 32);
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 4, RowCount = count + 2 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            root.Controls.Add(new Label { Text = "Enable", AutoSize = true }, 0, 0);
            root.Controls.Add(new Label { Text = "Windows Printer", AutoSize = true }, 1, 0);
            root.Controls.Add(new Label { Text = "Copies", AutoSize = true }, 2, 0);
            for (int index = 0; index < count; index++)
            {
                enabledBoxes[index] = new CheckBox { Text = "Printer " + (index + 1), AutoSize = true, Checked = enabled[index], Anchor = AnchorStyles.Left };
                // DropDown style lets the user type a printer name that is not in the printers
                // list. The text starts as the saved job name for that slot.
                printerBoxes[index] = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Dock = DockStyle.Fill, Text = jobs[index] };
                printerBoxes[index].Items.AddRange(printers);
                // The stored copy count is clamped before it is assigned, because NumericUpDown
                // rejects a Value outside Minimum and Maximum. A saved 0 shows as 1 and a saved 50
                // shows as 20.
                copyBoxes[index] = new NumericUpDown { Minimum = 1, Maximum = 20, Value = Math.Max(1, Math.Min(20, copies[index])),
                    Width = 58, Anchor = AnchorStyles.Left };
                root.Controls.Add(enabledBoxes[index], 0, index + 1); root.Controls.Add(printerBoxes[index], 1, index + 1);
                root.Controls.Add(copyBoxes[index], 2, index + 1);
            }
            Button save = new Button { Text = "Save", Width = 90, Height = 32, Anchor = AnchorStyles.Right };
            Button cancel = new Button { Text = "Cancel", Width = 90, Height = 32, DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Right };
            // With right-to-left flow, the first control added sits at the far right. Cancel ends
            // up rightmost, with Save to its left.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add(cancel); buttons.Controls.Add(save); root.Controls.Add(buttons, 1, count + 1);
            root.SetColumnSpan(buttons, 3); Controls.Add(root);
            // Enter triggers Save_Click. Escape or Cancel closes with DialogResult.Cancel and
            // leaves the result properties unset.
            save.Click += Save_Click; AcceptButton = save; CancelButton = cancel;
            UiStyle.Apply(this);
        }

        /// <summary>
        /// Fresh result arrays are assigned before the rows are checked. If a row fails, the dialog
        /// stays open and the properties hold partly filled arrays, so only an OK result marks them
        /// complete.
        /// </summary>
        private void Save_Click(object sender, EventArgs e)
        {
            EnabledPrinters = new bool[enabledBoxes.Length]; PrinterJobs = new string[enabledBoxes.Length]; Copies = new int[enabledBoxes.Length];
            for (int index = 0; index < enabledBoxes.Length; index++)
            {
                string printer = printerBoxes[index].Text.Trim();
                // Only enabled slots need a name. A disabled slot with a blank box is saved as an
                // empty string, and the first enabled blank slot stops the save.
                if (enabledBoxes[index].Checked && printer.Length == 0)
                {
                    MessageBox.Show("Select a Windows Printer for Printer " + (index + 1) + ".", "Merge Print Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                EnabledPrinters[index] = enabledBoxes[index].Checked; PrinterJobs[index] = printer;
                // The control keeps Value between 1 and 20, so the conversion gives a count in
                // that range.
                Copies[index] = decimal.ToInt32(copyBoxes[index].Value);
            }
            DialogResult = DialogResult.OK; Close();
        }
    }
}
