/*
 * Checks CopyLoginsTask apart from Execute: Validate's connection checks, the SaveToXML and
 * LoadFromXML round trip, and the CopyLoginsUI editor form. Each test builds a Host for its
 * connections and error list; the XML test adds a second Host so that the loaded task must resolve
 * its connection against other Connections. The editor test sets the form's controls directly and
 * clicks OK from the Shown event, so ShowDialog returns without a user.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Microsoft.SqlServer.Dts.Runtime;
using Microsoft.SqlServer.Management.Smo;
using SSISTransferLoginsTask;
using Xunit;

namespace CopyLogins.Tests
{
    public class TaskTests
    {
        [Fact]
        public void ValidateFailsWithItsErrorUntilTwoDifferentConnectionsAreSet()
        {
            using (var host = new Host())
            {
                Func<DTSExecResult> validate = () => host.Task.Validate(host.Connections, null, host, null);
                Assert.Equal(DTSExecResult.Failure, validate());
                host.Task.SourceConnection = host.Connections["Source"];
                Assert.Equal(DTSExecResult.Failure, validate());
                host.Task.DestinationConnection = host.Connections["Source"];
                Assert.Equal(DTSExecResult.Failure, validate());
                host.Task.DestinationConnection = host.Connections["Destination"];
                Assert.Equal(DTSExecResult.Success, validate());
                // Each failing call reports exactly one error, in step order, and the successful
                // call none.
                Assert.Equal(new[] { "Source connection is not filled in", "Destination connection is not filled in", "Destination and source connection is the same" }, host.Errors);
            }
        }

        [Fact]
        public void LoadFromXmlGivesBackWhatSaveToXmlWrote()
        {
            using (var host = new Host())
            using (var loaded = new Host())
            {
                host.Task.DestinationConnection = host.Connections["Destination"];
                host.Task.LoginsTransferred = LoginsTransferred.SelectedDatabases;
                host.Task.IfObjectExists = IfObjectExists.Overwrite;
                host.Task.SelectedLoginsDatabases = new[] { "Sales", "HR" };
                host.Task.CopySID = true;
                host.Task.StopOnError = true;
                var saved = new XmlDocument();
                host.Task.SaveToXML(saved, null);

                // The loaded Host initialized its task with its own Connections, so the saved
                // destination must resolve to that Host's connection manager, as Assert.Same
                // checks below.
                loaded.Task.LoadFromXML(saved.DocumentElement, null);

                var again = new XmlDocument();
                loaded.Task.SaveToXML(again, null);
                // Equal XML from a second save shows the loaded task holds the settings that were
                // written.
                Assert.Equal(saved.OuterXml, again.OuterXml);
                Assert.Same(loaded.Connections["Destination"], loaded.Task.DestinationConnection);
                // No source was set before saving, so none comes back.
                Assert.Null(loaded.Task.SourceConnection);
            }
        }

        [Fact]
        public void TheEditorListsTheSourceAndOkWritesTheChoicesToTheTask()
        {
            using (var host = new Host())
            {
                host.Source.Logins.Add(Host.Login("app", LoginType.SqlLogin, 1));
                host.Source.Databases.Add(new Database { Name = "Sales" });
                host.Source.Databases.Add(new Database { Name = "HR" });
                host.Task.SourceConnection = host.Connections["Source"];
                host.Task.LoginsTransferred = LoginsTransferred.SelectedLogins;
                host.Task.SelectedLoginsDatabases = new[] { "app" };
                var ui = new CopyLoginsUI();
                ui.Initialize(new TaskHost { InnerObject = host.Task }, null);
                var form = (Form)ui.GetView();
                CheckedListBox list = form.Controls.OfType<CheckedListBox>().Single();
                // Indexes 1 to 3 are used as the destination connection, the transfer mode and the
                // IfObjectExists choice.
                ComboBox[] lists = form.Controls.OfType<ComboBox>().ToArray();
                // In SelectedLogins mode the list shows the source logins with the task's
                // selection checked.
                Assert.Equal(new[] { "app" }, list.CheckedItems.Cast<string>());

                lists[1].SelectedItem = "Destination";
                lists[2].SelectedItem = LoginsTransferred.SelectedDatabases;
                // Changing the mode refills the list with the source databases, Sales then HR, in
                // the order they were added.
                Assert.Equal(new[] { "Sales", "HR" }, list.Items.Cast<string>());
                // Checking index 1 selects HR, which the task must hold after OK.
                list.SetItemChecked(1, true);
                lists[3].SelectedItem = IfObjectExists.Fail;
                // The first CheckBox is the one that sets CopySID, as the last assertion shows.
                form.Controls.OfType<CheckBox>().First().Checked = true;
                form.Shown += (sender, e) => ((Button)form.AcceptButton).PerformClick();

                Assert.Equal(DialogResult.OK, form.ShowDialog());
                Assert.Same(host.Connections["Destination"], host.Task.DestinationConnection);
                Assert.Equal(LoginsTransferred.SelectedDatabases, host.Task.LoginsTransferred);
                Assert.Equal(new[] { "HR" }, host.Task.SelectedLoginsDatabases);
                Assert.Equal(IfObjectExists.Fail, host.Task.IfObjectExists);
                Assert.True(host.Task.CopySID);
            }
        }
    }
}
