/*
 * Presents every setting of one product and scope as editable Name/Value rows, and writes the
 * whole table back when OK is pressed. The constructor reads the settings through the store,
 * optionally selects the first row of a given CAD, and wires OK to Save and Cancel to Close. Save
 * rebuilds the full dictionary from the grid, so rows deleted in the grid are absent from what it
 * passes to the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Elysium.SettingUtility;

namespace SettingUtilExe
{
    /// <summary>
    /// 製品と範囲の設定を名前と値の表で編集し、OK で設定ストアに書き戻します。
    /// </summary>
    internal class SettingForm : Form
    {
        private readonly V2.ISettingUtility settingUtility;
        /// <summary>
        /// 0 for all users, 2 for an individual; passed unchanged to both the read and the write so
        /// that both address the same scope.
        /// </summary>
        private readonly int user;
        private readonly string appName;
        private readonly string appVersion;
        /// <summary>
        /// AllowUserToAddRows provides a trailing new row for adding settings; Save skips that row.
        /// </summary>
        private readonly DataGridView grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = true };

        internal SettingForm(V2.ISettingUtility settingUtility, int user, string product, string appName, string appVersion, string cadId)
        {
            this.settingUtility = settingUtility;
            this.user = user;
            this.appName = appName;
            this.appVersion = appVersion;
            Text = "Setting Utility - " + product + (user == 0 ? " (All users)" : " (Individual)");
            Width = 640;
            Height = 480;

            grid.Columns.Add("Name", "Name");
            grid.Columns.Add("Value", "Value");
            grid.Columns[0].Width = 260;
            grid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            settingUtility.ReadAllSettings(out var settings, user, appName, appVersion);
            foreach (var setting in settings)
            {
                grid.Rows.Add(setting.Key, setting.Value);
            }
            // /CadId: を指定されたときはその CAD の最初の行を選択します
            var cadRow = grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(row => cadId != null &&
                ((row.Cells[0].Value as string)?.StartsWith("Cad/" + cadId + "/") == true || (row.Cells[0].Value as string)?.StartsWith("Translation/" + cadId + "/") == true));
            // Matching is on a name prefix; for example, /CadId:abc selects the first name
            // starting with Cad/abc/ or Translation/abc/. The selection is applied in Load, once
            // the form exists.
            if (cadRow != null)
            {
                Load += (sender, e) => grid.CurrentCell = cadRow.Cells[1];
            }

            var ok = new Button { Text = "OK" };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            // OK does not carry a DialogResult of its own; Save sets it and then closes. Cancel
            // closes without writing.
            ok.Click += (sender, e) => Save();
            cancel.Click += (sender, e) => Close();
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
            // With right-to-left flow the first button added sits rightmost, so Cancel is on the
            // right and OK to its left.
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            // The filling grid is added before the bottom panel, so the panel claims its strip
            // first and the grid fills the remaining space.
            Controls.Add(grid);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void Save()
        {
            // Commits a cell that is still being edited, so its value is read below.
            grid.EndEdit();
            var settings = new Dictionary<string, string>();
            foreach (DataGridViewRow row in grid.Rows)
            {
                var name = row.Cells[0].Value as string;
                if (!row.IsNewRow && !string.IsNullOrEmpty(name))
                {
                    // A later row with the same name overwrites an earlier one, and an empty value
                    // cell is written as an empty string.
                    settings[name] = row.Cells[1].Value as string ?? string.Empty;
                }
            }
            settingUtility.WriteAllSettings(settings, user, appName, appVersion);
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
