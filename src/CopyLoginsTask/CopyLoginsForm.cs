/*
 * Builds the task editor as a fixed dialog laid out row by row from the top, filling each control
 * from the task's current properties. The source connection and the transfer mode drive the
 * checked list: changing either reloads it from the source server's logins or databases. Nothing
 * reaches the task until OK is clicked, when Save copies every control back. Cancel leaves the
 * task as it was.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.SqlServer.Dts.Runtime;
using Microsoft.SqlServer.Management.Smo;

namespace SSISTransferLoginsTask
{
    /// <summary>
    /// The CopyLoginsForm is the editor of the CopyLoginsTask
    /// that the Integration Services designer shows.
    /// </summary>
    public class CopyLoginsForm : Form
    {
        /// <summary>
        /// The task being edited; Save writes straight into it.
        /// </summary>
        private readonly CopyLoginsTask _Task;
        private readonly ComboBox _SourceConnection;
        private readonly ComboBox _DestinationConnection;
        private readonly ComboBox _LoginsTransferred;
        /// <summary>
        /// CheckOnClick lets one click toggle an item instead of first selecting it.
        /// </summary>
        private readonly CheckedListBox _LoginsDatabases = new CheckedListBox { CheckOnClick = true, Size = new Size(258, 140) };
        private readonly ComboBox _IfObjectExists;
        private readonly CheckBox _CopySID = new CheckBox { Text = "Copy SID", AutoSize = true };
        private readonly CheckBox _CopyPassword = new CheckBox { Text = "Copy password", AutoSize = true };
        private readonly CheckBox _StopOnError = new CheckBox { Text = "Stop on error", AutoSize = true };
        /// <summary>
        /// Y position of the next row. AddRow advances it, and the buttons and the client height
        /// are placed from its final value.
        /// </summary>
        private int _Top = 12;

        public CopyLoginsForm(TaskHost taskHost, IServiceProvider serviceProvider)
        {
            _Task = (CopyLoginsTask)taskHost.InnerObject;
            Text = "CopyLogins Task Editor";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Controls.Add(new PictureBox { Image = Properties.Resources.Task, Location = new Point(12, 12), Size = new Size(32, 32) });

            // An empty first entry lets a connection be cleared; GetConnection turns it into null.
            object[] connections = new[] { "" }.Concat(_Task.Connections.Select(c => c.Name)).ToArray();
            // A task with no connection selects the empty entry.
            _SourceConnection = AddList("Source connection:", connections, _Task.SourceConnection == null ? "" : _Task.SourceConnection.Name);
            _DestinationConnection = AddList("Destination connection:", connections, _Task.DestinationConnection == null ? "" : _Task.DestinationConnection.Name);
            // The enum values are boxed into the list, and the current value is found by equality.
            // The combo therefore shows enum names and gives back enum values.
            _LoginsTransferred = AddList("Logins to transfer:", Enum.GetValues(typeof(LoginsTransferred)).Cast<object>().ToArray(), _Task.LoginsTransferred);
            AddRow("Logins or databases:", _LoginsDatabases);
            _IfObjectExists = AddList("If the login exists:", Enum.GetValues(typeof(IfObjectExists)).Cast<object>().ToArray(), _Task.IfObjectExists);
            _CopySID.Checked = _Task.CopySID;
            _CopyPassword.Checked = _Task.CopyPassword;
            _StopOnError.Checked = _Task.StopOnError;
            AddRow("", _CopySID);
            AddRow("", _CopyPassword);
            AddRow("", _StopOnError);

            // Buttons sit 8 pixels below the last row, and the client area ends 43 pixels below
            // _Top to leave room for their height.
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(292, _Top + 8) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(373, _Top + 8) };
            // Save runs on Click before ShowDialog returns OK, so a caller reading the task
            // afterwards sees the new values.
            ok.Click += Save;
            Controls.Add(ok);
            Controls.Add(cancel);
            // Enter and Escape act as OK and Cancel; Enter also raises the OK button's Click and
            // so runs Save.
            AcceptButton = ok;
            CancelButton = cancel;
            ClientSize = new Size(460, _Top + 43);

            // The handlers are hooked after the initial selections are set, so those settings do
            // not reload the list; the explicit call below does the first fill.
            _SourceConnection.SelectedIndexChanged += FillLoginsDatabases;
            _LoginsTransferred.SelectedIndexChanged += FillLoginsDatabases;
            FillLoginsDatabases(this, EventArgs.Empty);
        }

        private ComboBox AddList(string label, object[] items, object selected)
        {
            // DropDownList forbids typed text, so SelectedItem is one of the items or null.
            var list = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 258 };
            list.Items.AddRange(items);
            list.SelectedItem = selected;
            AddRow(label, list);
            return list;
        }

        private void AddRow(string label, Control control)
        {
            Controls.Add(new Label { Text = label, Location = new Point(52, _Top + 3), AutoSize = true });
            control.Location = new Point(190, _Top);
            Controls.Add(control);
            // Each row takes the control's height plus an 8-pixel gap: the 140-pixel checked list
            // moves _Top down by 148.
            _Top += control.Height + 8;
        }

        /// <summary>
        /// Lists the source server's logins or databases, as the mode asks, checking the selected ones.
        /// </summary>
        private void FillLoginsDatabases(object sender, EventArgs e)
        {
            // The list is cleared first, so the early return leaves it empty when no known source
            // is selected or the mode is AllLogins.
            _LoginsDatabases.Items.Clear();
            string source = (string)_SourceConnection.SelectedItem;
            var mode = (LoginsTransferred)_LoginsTransferred.SelectedItem;
            if (!_Task.Connections.Contains(source) || mode == LoginsTransferred.AllLogins)
            {
                return;
            }
            // The cast throws unless the connection manager hands out an SMO Server.
            var server = (Server)_Task.Connections[source].AcquireConnection(null);
            // Any mode other than SelectedLogins lists database names.
            var names = mode == LoginsTransferred.SelectedLogins ? server.Logins.Select(l => l.Name) : server.Databases.Select(d => d.Name);
            foreach (string name in names)
            {
                // Checks come from the task's saved selection, not from the list's current checks,
                // so checks made in this session are lost when the source or mode changes.
                _LoginsDatabases.Items.Add(name, _Task.SelectedLoginsDatabases.Contains(name));
            }
        }

        private ConnectionManager GetConnection(ComboBox list)
        {
            string name = (string)list.SelectedItem;
            // Returns null for the empty entry or for a name not among the task's connections.
            return _Task.Connections.Contains(name) ? _Task.Connections[name] : null;
        }

        private void Save(object sender, EventArgs e)
        {
            _Task.SourceConnection = GetConnection(_SourceConnection);
            _Task.DestinationConnection = GetConnection(_DestinationConnection);
            _Task.LoginsTransferred = (LoginsTransferred)_LoginsTransferred.SelectedItem;
            // Only checked names are stored. In AllLogins mode the list is empty, so the selection
            // becomes an empty array.
            _Task.SelectedLoginsDatabases = _LoginsDatabases.CheckedItems.Cast<string>().ToArray();
            _Task.IfObjectExists = (IfObjectExists)_IfObjectExists.SelectedItem;
            _Task.CopySID = _CopySID.Checked;
            _Task.CopyPassword = _CopyPassword.Checked;
            _Task.StopOnError = _StopOnError.Checked;
        }
    }
}
