/*
 * Drives a CopyLoginsTask from the command line, doing the work the SSIS designer and runtime
 * would do. It seeds a source server and a destination server with logins and databases, then
 * wraps them in two connection managers named Source and Destination. When FILE exists, it
 * restores the task's settings from that file. In edit mode it finds the task's editor through the
 * UITypeName of its DtsTaskAttribute, shows it modally and writes the settings back to FILE only
 * on OK. In run mode it validates, executes only after a successful validation, and lists the
 * destination's logins.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Microsoft.SqlServer.Dts.Runtime;
using Microsoft.SqlServer.Dts.Runtime.Design;
using Microsoft.SqlServer.Management.Smo;
using SSISTransferLoginsTask;

namespace CopyLoginsHost
{
    /// <summary>
    /// Does the SSIS designer's and runtime's part for the CopyLoginsTask, on two stand-in SQL Servers:
    /// "edit FILE" shows its editor and saves what OK confirms, "run FILE" validates and executes it.
    /// </summary>
    internal class Program : IDTSComponentEvents
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Exactly two arguments are accepted, and the verb must be edit or run. Anything else
            // prints usage and exits with 2, which keeps it apart from exit code 1 (cancelled or
            // failed).
            if (args.Length != 2 || (args[0] != "edit" && args[0] != "run"))
            {
                Console.Error.WriteLine("usage: CopyLoginsHost.exe edit|run FILE");
                return 2;
            }
            // Both servers are disposed whichever branch Main returns from.
            using (Server source = new Server(), destination = new Server())
            {
                // The source gets SQL, Windows, certificate and asymmetric-key logins, some with
                // default databases and one with CHECK_POLICY, so a run meets several kinds of
                // login.
                Sql(source, @"CREATE LOGIN [sa] WITH PASSWORD='sa-secret'; CREATE LOGIN [app] WITH PASSWORD='app-secret', DEFAULT_DATABASE=[Sales];
                    CREATE LOGIN [report] WITH PASSWORD='report-secret', DEFAULT_DATABASE=[HR], CHECK_POLICY=ON; CREATE LOGIN [CORP\ann] FROM WINDOWS WITH DEFAULT_DATABASE=[Sales];
                    CREATE LOGIN [signer] FROM CERTIFICATE [SignCert]; CREATE LOGIN [keyed] FROM ASYMMETRIC KEY [SignKey]");
                // Flags whichever login comes first in the collection after the batch as a system
                // object.
                source.Logins[0].IsSystemObject = true;
                // The Windows group goes straight into the collection with a fixed SID rather than
                // through CREATE LOGIN.
                source.Logins.Add(new Login { Name = @"CORP\staff", LoginType = LoginType.WindowsGroup, Sid = new byte[] { 1, 5, 0, 21, 7 }, DefaultDatabase = "HR" });
                // Each database maps two of the source logins as users.
                source.Databases.Add(new Database { Name = "Sales", Users = { new User { Login = "app" }, new User { Login = @"CORP\ann" } } });
                source.Databases.Add(new Database { Name = "HR", Users = { new User { Login = "report" }, new User { Login = @"CORP\staff" } } });
                // One name also exists on the source, so a run meets a login that is already at
                // the destination.
                Sql(destination, "CREATE LOGIN [report] WITH PASSWORD='old-secret'");

                var connections = new Connections();
                // The editor lists these names and looks its choices up by name again.
                connections.Add(new ConnectionManager("Source", source.ConnectionContext.ConnectionString, source));
                connections.Add(new ConnectionManager("Destination", destination.ConnectionContext.ConnectionString, destination));
                var task = new CopyLoginsTask();
                task.InitializeTask(connections, new VariableDispenser(), null, null, new EventInfos(), new LogEntryInfos(), new ObjectReferenceTracker());
                var doc = new XmlDocument();
                // A missing FILE is not an error: the task keeps its initial settings, and edit
                // mode creates the file on OK.
                if (File.Exists(args[1]))
                {
                    doc.Load(args[1]);
                    task.LoadFromXML(doc.DocumentElement, null);
                }

                if (args[0] == "edit")
                {
                    // Type.GetType with true throws when the editor type name cannot be resolved,
                    // instead of returning null.
                    var attribute = (DtsTaskAttribute)Attribute.GetCustomAttribute(typeof(CopyLoginsTask), typeof(DtsTaskAttribute));
                    var ui = (IDtsTaskUI)Activator.CreateInstance(Type.GetType(attribute.UITypeName, true));
                    ui.Initialize(new TaskHost { InnerObject = task }, null);
                    // Closing the dialog without OK returns 1 and leaves FILE untouched.
                    if (((Form)ui.GetView()).ShowDialog() != DialogResult.OK)
                    {
                        return 1;
                    }
                    // A new document keeps the loaded XML from mixing with the saved settings.
                    doc = new XmlDocument();
                    task.SaveToXML(doc, null);
                    doc.Save(args[1]);
                    Console.WriteLine("Saved " + args[1]);
                    return 0;
                }

                // Each call gets a new Program as its event sink. A failed validation becomes the
                // result without Execute touching the destination.
                DTSExecResult result = task.Validate(connections, null, new Program(), null);
                if (result == DTSExecResult.Success)
                {
                    result = task.Execute(connections, null, new Program(), null, null);
                }
                Console.WriteLine("Result: " + result + "\nLogins on the destination:");
                foreach (Login login in destination.Logins)
                {
                    // SIDs print as dash-separated hex bytes, so { 1, 5, 0, 21, 7 } shows as
                    // 01-05-00-15-07.
                    Console.WriteLine("  {0,-11} {1,-13} SID {2,-47} {3,-8} {4}", login.Name, login.LoginType, BitConverter.ToString(login.Sid), login.IsDisabled ? "disabled" : "enabled", login.DefaultDatabase);
                }
                return result == DTSExecResult.Success ? 0 : 1;
            }
        }

        /// <summary>
        /// Runs a T-SQL batch over a new SqlConnection built from the server's own connection
        /// string, so the batch reaches the server that the SMO object points at.
        /// </summary>
        private static void Sql(Server server, string batch)
        {
            using (var connection = new SqlConnection(server.ConnectionContext.ConnectionString))
            {
                connection.Open();
                new SqlCommand(batch, connection).ExecuteNonQuery();
            }
        }

        public void FireError(int errorCode, string subComponent, string description, string helpFile, int helpContext)
        {
            // TrimEnd drops trailing whitespace and line breaks so each message ends on its own
            // line.
            Console.WriteLine("Error: " + description.TrimEnd());
        }

        public void FireInformation(int informationCode, string subComponent, string description, string helpFile, int helpContext, ref bool fireAgain)
        {
            // fireAgain is left as passed, so the caller decides whether to keep sending
            // information events.
            Console.WriteLine("Information: " + description);
        }
    }
}
