/*
 * Lets the user pick one food line of a queued order and choose a replacement product name from a
 * cleaned, sorted list. The list box is filled from the dishes array in order, so
 * SelectedDishIndex is a position in that array. Callers read SelectedDishIndex and
 * ReplacementName after ShowDialog returns OK. The OK handler keeps the dialog open until both a
 * line and a product are chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace SambaPOSExt
{
    internal sealed class TemporaryFoodNameForm : Form
    {
        /// <summary>
        /// Returns -1 when no line is selected.
        /// </summary>
        internal int SelectedDishIndex { get { return dishes.SelectedIndex; } }
        internal string ReplacementName { get { return replacement.Text.Trim(); } }
        private readonly ListBox dishes = new ListBox(); private readonly ComboBox replacement = new ComboBox();
        internal TemporaryFoodNameForm(JArray orderDishes, IEnumerable<string> sambaProductNames)
        {
            Text = "Temporary Food Name Edit"; StartPosition = FormStartPosition.CenterParent; Size = new System.Drawing.Size(560, 390); MinimumSize = new System.Drawing.Size(500, 340);
            Label help = new Label { Dock = DockStyle.Top, Height = 52, Padding = new Padding(10, 8, 10, 4),
                Text = "For this error batch only. Select a food line and choose the exact SambaPOS product." };
            // DropDownList limits the choice to listed names; typing only completes to an existing
            // item.
            replacement.DropDownStyle = ComboBoxStyle.DropDownList; replacement.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            replacement.AutoCompleteSource = AutoCompleteSource.ListItems;
            // Blank names are dropped and the rest are trimmed, de-duplicated without regard to
            // case and sorted. "Tea ", "tea" and "Coffee" become "Coffee" and "Tea".
            replacement.Items.AddRange((sambaProductNames ?? Enumerable.Empty<string>()).Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).Cast<object>().ToArray());
            dishes.Dock = DockStyle.Fill; dishes.IntegralHeight = false;
            foreach (JToken dish in orderDishes)
            {
                string name = Convert.ToString(dish["name"]); string quantity = Convert.ToString(dish["qty"]);
                // A line shows its name and, when present, its quantity, such as "Soup  x2"; a
                // line without a qty value shows only its name.
                dishes.Items.Add(name + (string.IsNullOrWhiteSpace(quantity) ? string.Empty : "  x" + quantity));
            }
            dishes.SelectedIndexChanged += (sender, args) => {
                // Preselects the product that matches the line's current name. When none matches,
                // FindStringExact returns -1 and the selection is cleared.
                if (dishes.SelectedIndex < 0) return; string current = Convert.ToString(orderDishes[dishes.SelectedIndex]["name"]);
                replacement.SelectedIndex = replacement.FindStringExact(current); replacement.Focus();
            };
            Panel replacementPanel = new Panel { Dock = DockStyle.Bottom, Height = 78, Padding = new Padding(10, 6, 10, 6) };
            Label label = new Label { Dock = DockStyle.Top, Height = 22, Text = "Exact SambaPOS product name:" };
            replacement.Dock = DockStyle.Top; replacementPanel.Controls.Add(replacement); replacementPanel.Controls.Add(label);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 5, 8, 5) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            Button ok = new Button { Text = "Save Temporary Edit", DialogResult = DialogResult.OK, AutoSize = true };
            ok.Click += (sender, args) => {
                if (dishes.SelectedIndex < 0 || string.IsNullOrWhiteSpace(replacement.Text)) {
                    // Setting DialogResult to None undoes the close that the OK button's own
                    // DialogResult would cause, so the user can finish the choice.
                    DialogResult = DialogResult.None;
                    MessageBox.Show(this, "Select a food line and choose a SambaPOS product.", "Food name required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            // help is added last so it docks at the top first, and dishes fills whatever space is
            // left.
            buttons.Controls.Add(cancel); buttons.Controls.Add(ok); Controls.Add(dishes); Controls.Add(replacementPanel); Controls.Add(buttons); Controls.Add(help);
            AcceptButton = ok; CancelButton = cancel;
            // Selecting the first line at startup runs the handler, so its current product is
            // preselected.
            if (dishes.Items.Count > 0) dishes.SelectedIndex = 0;
            UiStyle.Apply(this);
        }
    }
}
