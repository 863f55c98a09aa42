/*
 * Copies server logins from a source SQL Server to a destination SQL Server as an SSIS task, and
 * stores its settings as XML. Validate checks the two connection managers. SaveToXML and
 * LoadFromXML round-trip the settings using the same attribute names. InitializeTask keeps the
 * package connections that LoadFromXML needs to resolve saved names. Execute opens SqlConnections
 * from the SMO servers' connection strings and walks the logins GetLogins yields. For each
 * non-system login it builds a T-SQL batch by login type and runs it through CreateLoginExecute,
 * which returns errors instead of throwing them, so Execute can decide per login whether to
 * overwrite, skip, continue or fail.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.SqlServer.Dts.Runtime;
using Microsoft.SqlServer.Management.Smo;

namespace SSISTransferLoginsTask
{
    /// <summary>
    /// Chooses what Execute does when a create fails with an error ErrorIsAlreadyExist recognizes.
    /// Overwrite drops and recreates the login, Fail ends the run, and Skipp matches no branch, so
    /// the loop moves to the next login with no message. Values are saved and compared as their
    /// ToString text, so renaming a member breaks settings already saved.
    /// </summary>
    public enum IfObjectExists { Skipp, Overwrite, Fail }

    /// <summary>
    /// UITypeName names the CopyLoginsUI editor by assembly-qualified name, so its assembly name,
    /// version and key token must match the built assembly for the designer to load the editor.
    /// </summary>
    [DtsTask(
        DisplayName = "CopyLogins",
        IconResource = "SSISTransferLoginsTask.Task.ico",
        TaskType = "External",
        UITypeName = "SSISTransferLoginsTask.CopyLoginsUI," +
                     "SSISTransferLoginsTask," +
                     "Version=1.0.0.0,Culture=Neutral,PublicKeyToken=3d5350ba49bf9908")]
    public class CopyLoginsTask : Task, IDTSComponentPersist
    {
        /// <summary>
        /// Set only in InitializeTask and read through the internal Connections property;
        /// LoadFromXML dereferences it, so InitializeTask must run before settings are loaded.
        /// </summary>
        private Connections _Connections;
        /// <summary>
        /// Saved by connection manager name; Execute and GetLogins cast what AcquireConnection
        /// returns to an SMO Server, so the manager must yield one.
        /// </summary>
        public ConnectionManager SourceConnection { get; set; }
        public ConnectionManager DestinationConnection { get; set; }
        /// <summary>
        /// Selects how GetLogins filters source logins; with SelectedLogins the array below holds
        /// login names, with SelectedDatabases it holds database names.
        /// </summary>
        public LoginsTransferred LoginsTransferred { get; set; }
        public IfObjectExists IfObjectExists { get; set; }
        /// <summary>
        /// Starts as an empty array; LoadFromXML replaces it with one entry per saved child node,
        /// in document order.
        /// </summary>
        public string[] SelectedLoginsDatabases
        {
            get
            {
                return _SelectedLoginsDatabases;
            }
            set
            {
                _SelectedLoginsDatabases = value;
            }
        }
        /// <summary>
        /// Read only by CreateSQLLogin, which then adds the source SID as a hex literal.
        /// </summary>
        public bool CopySID { get; set; }
        /// <summary>
        /// When false, SQL logins get an empty password, expiration and policy checks off, and are
        /// disabled in the same batch; when true the source hash is copied with HASHED.
        /// </summary>
        public bool CopyPassword { get; set; }
        /// <summary>
        /// When true, the first failure not already ended by IfObjectExists=Fail makes Execute
        /// return Failure; when false that failure is reported and the next login is tried.
        /// </summary>
        public bool StopOnError { get; set; }
       
        private string[] _SelectedLoginsDatabases = new string[0];
        
        #region TaskMethods

        /// <summary>
        /// Rejects missing connections and identical connection strings; the comparison is exact
        /// text, so strings that reach the same server but differ in spelling or option order pass.
        /// </summary>
        public override DTSExecResult Validate(Connections connections, VariableDispenser variableDispenser, IDTSComponentEvents componentEvents, IDTSLogging log)
        {
            if (SourceConnection == null)
            {
                componentEvents.FireError(0, "CopyLoginsTask", "Source connection is not filled in", "", 0);
                return DTSExecResult.Failure;
            }
            if (DestinationConnection == null)
            {
                componentEvents.FireError(0, "CopyLoginsTask", "Destination connection is not filled in", "", 0);
                return DTSExecResult.Failure;
            }
            if (DestinationConnection.ConnectionString == SourceConnection.ConnectionString)
            {
                componentEvents.FireError(0, "CopyLoginsTask", "Destination and source connection is the same", "", 0);
                return DTSExecResult.Failure;
            }
            return DTSExecResult.Success;
        }

        /// <summary>
        /// Reads the element SaveToXML writes; every attribute and the SelectedLoginsDatabases
        /// element are dereferenced directly, so each must be present.
        /// </summary>
        public void LoadFromXML(System.Xml.XmlElement node, IDTSInfoEvents infoEvents)
        {
            // A saved name not found in the collection kept by InitializeTask leaves the
            // connection null, which Validate then reports.
            SourceConnection = this.Connections.Contains(node.Attributes["SourceConnection"].Value) ? this.Connections[node.Attributes["SourceConnection"].Value] : null;
            DestinationConnection = this.Connections.Contains(node.Attributes["DestinationConnection"].Value) ? this.Connections[node.Attributes["DestinationConnection"].Value] : null;

            // A value matching no branch leaves LoginsTransferred unchanged; the IfObjectExists
            // chain below behaves the same way.
            if (node.Attributes["LoginsTransferred"].Value == LoginsTransferred.AllLogins.ToString())
            {
                this.LoginsTransferred = SSISTransferLoginsTask.LoginsTransferred.AllLogins;
            }
            else if (node.Attributes["LoginsTransferred"].Value == LoginsTransferred.SelectedLogins.ToString())
            {
                this.LoginsTransferred = SSISTransferLoginsTask.LoginsTransferred.SelectedLogins;
            }
            else if (node.Attributes["LoginsTransferred"].Value == LoginsTransferred.SelectedDatabases.ToString())
            {
                this.LoginsTransferred = SSISTransferLoginsTask.LoginsTransferred.SelectedDatabases;
            }
            if (node.Attributes["IfObjectExists"].Value == IfObjectExists.Skipp.ToString())
            {
                this.IfObjectExists = SSISTransferLoginsTask.IfObjectExists.Skipp;
            }
            else if (node.Attributes["IfObjectExists"].Value == IfObjectExists.Overwrite.ToString())
            {
                this.IfObjectExists = SSISTransferLoginsTask.IfObjectExists.Overwrite;
            }
            else if (node.Attributes["IfObjectExists"].Value == IfObjectExists.Fail.ToString())
            {
                this.IfObjectExists = SSISTransferLoginsTask.IfObjectExists.Fail;
            }
            // Booleans were saved with bool.ToString, so only the exact text "True" reads back as
            // true; "true" or any other text gives false.
            CopySID = node.Attributes["CopySID"].Value == true.ToString();
            CopyPassword = node.Attributes["CopyPassword"].Value == true.ToString();
            StopOnError = node.Attributes["StopOnError"].Value == true.ToString();

            // Uses the first element of that name anywhere below node and copies the text of each
            // child node in order, whatever the child's tag.
            System.Xml.XmlNode selectedLoginNode = node.GetElementsByTagName("SelectedLoginsDatabases")[0];
            SelectedLoginsDatabases = new string[selectedLoginNode.ChildNodes.Count];
            int i = 0;
            foreach (System.Xml.XmlNode item in selectedLoginNode.ChildNodes)
            {
                SelectedLoginsDatabases[i] = item.InnerText;
                i++;
            }
        }

        /// <summary>
        /// Appends one CopyLoginsTask element directly to doc, storing enums and booleans as their
        /// ToString text and connections by name, which is what LoadFromXML compares against.
        /// </summary>
        public void SaveToXML(System.Xml.XmlDocument doc, IDTSInfoEvents infoEvents)
        {
            System.Xml.XmlElement root = doc.CreateElement(string.Empty, "CopyLoginsTask", string.Empty);

            System.Xml.XmlAttribute attr1 = doc.CreateAttribute(string.Empty, "SourceConnection", string.Empty);
            // An unset connection is written as an empty name, so the attribute LoadFromXML
            // requires is still present.
            attr1.Value = SourceConnection == null ? "" : SourceConnection.Name;
            root.Attributes.Append(attr1);

            System.Xml.XmlAttribute attr2 = doc.CreateAttribute(string.Empty, "DestinationConnection", string.Empty);
            attr2.Value = DestinationConnection == null ? "" : DestinationConnection.Name;
            root.Attributes.Append(attr2);

            System.Xml.XmlAttribute attr3 = doc.CreateAttribute(string.Empty, "LoginsTransferred", string.Empty);
            attr3.Value = LoginsTransferred.ToString();
            root.Attributes.Append(attr3);

            System.Xml.XmlAttribute attr4 = doc.CreateAttribute(string.Empty, "IfObjectExists", string.Empty);
            attr4.Value = IfObjectExists.ToString();
            root.Attributes.Append(attr4);

            System.Xml.XmlAttribute attr5 = doc.CreateAttribute(string.Empty, "CopySID", string.Empty);
            attr5.Value = CopySID.ToString();
            root.Attributes.Append(attr5);

            System.Xml.XmlAttribute attr6 = doc.CreateAttribute(string.Empty, "CopyPassword", string.Empty);
            attr6.Value = CopyPassword.ToString();
            root.Attributes.Append(attr6);

            System.Xml.XmlAttribute attr7 = doc.CreateAttribute(string.Empty, "StopOnError", string.Empty);
            attr7.Value = StopOnError.ToString();
            root.Attributes.Append(attr7);

            // Each entry becomes a LoginDatabase child; LoadFromXML reads the children by
            // position, not by this tag.
            System.Xml.XmlElement SelectedLoginNode = doc.CreateElement("SelectedLoginsDatabases");
            foreach (string item in SelectedLoginsDatabases)
            {
               System.Xml.XmlElement logindatabaseNode=doc.CreateElement("LoginDatabase");
               logindatabaseNode.InnerText = item;
                SelectedLoginNode.AppendChild(logindatabaseNode);
            }
            
            root.AppendChild(SelectedLoginNode);

            doc.AppendChild(root);
        }

        /// <summary>
        /// A login's first CreateLogin call never drops anything. Only a recognized exists error
        /// under Overwrite triggers a second call with deleteFirst, whose batch drops the login and
        /// then recreates it.
        /// </summary>
        public override DTSExecResult Execute(Connections connections, VariableDispenser variableDispenser, IDTSComponentEvents componentEvents, IDTSLogging log, object transaction)
        {
            Microsoft.SqlServer.Management.Smo.Server destination = (Microsoft.SqlServer.Management.Smo.Server)DestinationConnection.AcquireConnection(null);

            SqlConnection sourceConnection = null;
            SqlConnection destinationConnection = null;
            try
            {
                // These SqlConnections carry every batch: the source one is used only to read
                // password hashes, and both are closed in the finally block even when a step
                // throws.
                sourceConnection = new SqlConnection(((Microsoft.SqlServer.Management.Smo.Server)SourceConnection.AcquireConnection(null)).ConnectionContext.ConnectionString);
                sourceConnection.Open();

                destination = (Microsoft.SqlServer.Management.Smo.Server)DestinationConnection.AcquireConnection(null);
                destinationConnection = new SqlConnection(destination.ConnectionContext.ConnectionString);
                destinationConnection.Open();
                
                // GetLogins is lazy, so the source server's logins are enumerated as this loop
                // runs; exceptions thrown outside CreateLoginExecute's try escape Execute after
                // the finally block.
                foreach (var login in GetLogins())
                {
                    // Reset for each login, so a runtime request to stop informational events
                    // lasts only for the rest of that login.
                    bool fireAgain = true;
                    Exception lastError = null;
                    // System logins are skipped without any event.
                    if (!login.IsSystemObject)
                    {
                       lastError= CreateLogin(false,
                            sourceConnection,
                            destinationConnection,
                            login);
                    }
                    else
                    {
                        continue;
                    }
                    // A null result counts as success, including when CreateLogin matched no login
                    // type and ran nothing.
                    if (lastError == null)
                    {
                        if(fireAgain)
                        componentEvents.FireInformation(0, "CopyLoginsTask", string.Format("LOGIN {0} Transferred", login.Name), "", 0, ref fireAgain);
                        continue;
                    }
                    
                    // Under Overwrite an exists error leads to a drop-and-create retry. Under Fail
                    // the task ends at once, whatever StopOnError says. Under Skipp neither branch
                    // runs and the error is not reported.
                    if(ErrorIsAlreadyExist(lastError))
                    {
                        if (this.IfObjectExists == SSISTransferLoginsTask.IfObjectExists.Overwrite)
                        {
                            lastError = CreateLogin(true,
                              sourceConnection,
                               destinationConnection,
                               login);
                           
                            if (lastError == null)
                            {
                                if (fireAgain) componentEvents.FireInformation(0, "CopyLoginsTask", string.Format("LOGIN {0} Transferred", login .Name), "", 0, ref fireAgain);
                                continue;
                            }

                            // StopOnError applies only to the retry's failure; the original exists
                            // error is never reported.
                            if (StopOnError)
                            {
                                componentEvents.FireError(0, "CopyLoginsTask", TranslateErrorMessage(lastError), "", 0);
                                return DTSExecResult.Failure; ;
                            }
                            componentEvents.FireError(0, "CopyLoginsTask", TranslateErrorMessage(lastError), "", 0);
                            continue;
                        }
                        else if (this.IfObjectExists == SSISTransferLoginsTask.IfObjectExists.Fail)
                        {
                            componentEvents.FireError(0, "CopyLoginsTask", TranslateErrorMessage(lastError), "", 0);
                            return DTSExecResult.Failure;
                        }
                    }
                    else
                    {
                        // Any other error is reported; with StopOnError false the loop goes on,
                        // and the task still returns Success at the end.
                        if (StopOnError)
                        {
                            componentEvents.FireError(0, "CopyLoginsTask", TranslateErrorMessage(lastError), "", 0);
                            return DTSExecResult.Failure;
                        }
                        componentEvents.FireError(0, "CopyLoginsTask", TranslateErrorMessage(lastError), "", 0);
                    }
                }
            }
            finally
            {
                if (sourceConnection != null)
                {
                    sourceConnection.Close();
                }
                if (destinationConnection != null)
                {
                    destinationConnection.Close();
                }
            }
            return DTSExecResult.Success;
        }

        /// <summary>
        /// Stores the package connections before calling the base, so LoadFromXML and the
        /// Connections property can resolve connection manager names.
        /// </summary>
        public override void InitializeTask(
            Connections connections, VariableDispenser variableDispenser,
            IDTSInfoEvents events, IDTSLogging log, EventInfos eventInfos,
            LogEntryInfos logEntryInfos, ObjectReferenceTracker refTracker)
        {
            _Connections = connections;
            base.InitializeTask(connections, variableDispenser,
                events, log, eventInfos, logEntryInfos, refTracker);
        }
        #endregion

        internal Connections Connections { get { return _Connections; } }

        /// <summary>
        /// Only a SqlException carrying one of these two numbers reaches Execute's IfObjectExists
        /// handling; every other exception is handled as an ordinary error.
        /// </summary>
        private bool ErrorIsAlreadyExist(Exception error)
        {
            return error is SqlException && (((SqlException)error).Number == 15433 || ((SqlException)error).Number == 15025);
        }
        /// <summary>
        /// For a SqlException, the main message is followed by one line per SqlError giving its
        /// number, message and class, so two errors give three lines; other exceptions yield only
        /// their message.
        /// </summary>
        private string TranslateErrorMessage(Exception ex)
        {
            if (ex is SqlException)
            {
                var str = new System.Text.StringBuilder(ex.Message + "\n");
                foreach (SqlError item in ((SqlException)ex).Errors)
                {
                    str.AppendFormat( "MsgId={0}, Error={1}, Sevirity={2}\n",item.Number, item.Message, item.Class);
                }
                return str.ToString();
            }
            return ex.Message;
            
        }

        /// <summary>
        /// With deleteFirst, the DROP LOGIN from GetDeleteLogin is prefixed to the batch, so the
        /// drop and create run in one transaction in CreateLoginExecute. WindowsUser and
        /// WindowsGroup share the Windows builder, and any other type returns null without running
        /// anything.
        /// </summary>
        private Exception CreateLogin(bool deleteFirst, SqlConnection source, SqlConnection destination, Microsoft.SqlServer.Management.Smo.Login login)
        {
            string InitCmd = deleteFirst? GetDeleteLogin(destination, login):"";   
            switch (login.LoginType)
            {
                case LoginType.SqlLogin:

                    return CreateSQLLogin(InitCmd, source, destination, login);
                case LoginType.WindowsUser:
                    return CreateWindowsLogin(InitCmd, destination, login);
                case LoginType.WindowsGroup:
                    return CreateWindowsLogin(InitCmd, destination, login);
                case LoginType.AsymmetricKey:
                    return CreateAsymmetricKeyLogin(InitCmd, destination, login);
                case LoginType.Certificate:
                    return CreateCertificateLogin(InitCmd, destination, login);
                default:
                    break;
            }
            return null;
           
        }

        /// <summary>
        /// For Windows logins, the destination principal holding the source SID is looked up and
        /// dropped under its destination name. If the query throws or finds no row, GetQuoted fails
        /// on the null name and the catch falls back to the source name.
        /// </summary>
        private string GetDeleteLogin(SqlConnection destination, Login login)
        {
            string resultCmd;
            if (login.LoginType == LoginType.WindowsUser ||login.LoginType == LoginType.WindowsGroup)
            {
                try
                {
                    SqlCommand command = new SqlCommand("SELECT name FROM sys.server_principals WHERE sid=@sid", destination);
                    SqlParameter parameter = new SqlParameter("@sid", login.Sid);
                    command.Parameters.Add(parameter);
                    var oldLogin = (string)command.ExecuteScalar();

                    resultCmd = string.Format("DROP LOGIN {0} ;", GetQuoted(oldLogin));
                }
                catch
                {
                    resultCmd = string.Format("DROP LOGIN {0} ;", GetQuoted(login.Name));
                }
                return resultCmd;
            }
            else
            {
                return string.Format("DROP LOGIN {0} ;", GetQuoted(login.Name));
            }
        }

        private Exception CreateAsymmetricKeyLogin(string initCmd, SqlConnection destination, Microsoft.SqlServer.Management.Smo.Login login)
        {
            // Starting the builder from initCmd places any DROP ahead of the CREATE in the same
            // batch; the certificate and Windows builders do the same.
            StringBuilder cmd = new StringBuilder(initCmd);
            cmd.AppendFormat("CREATE LOGIN {0} FROM ASYMMETRIC KEY {1}", GetQuoted(login.Name), GetQuoted(login.AsymmetricKey));
            return CreateLoginExecute(cmd.ToString(), destination);
        }

        private Exception CreateCertificateLogin(string initCmd, SqlConnection destination, Microsoft.SqlServer.Management.Smo.Login login)
        {
            StringBuilder cmd = new StringBuilder(initCmd);
            cmd.AppendFormat("CREATE LOGIN {0} FROM CERTIFICATE {1}", GetQuoted(login.Name), GetQuoted(login.Certificate));
            return CreateLoginExecute(cmd.ToString(), destination);
        }

        private Exception CreateWindowsLogin(string initCmd, SqlConnection destination, Microsoft.SqlServer.Management.Smo.Login login)
        {
            StringBuilder cmd = new StringBuilder(initCmd);
            bool withVar = false;
            // Example: name a]b, default database db and language English give CREATE LOGIN [a]]b]
            // FROM WINDOWS WITH DEFAULT_DATABASE=[db] ,DEFAULT_LANGUAGE=[English]; withVar makes
            // WITH appear only once.
            cmd.AppendFormat("CREATE LOGIN {0} FROM WINDOWS", GetQuoted(login.Name));
            if (login.DefaultDatabase != null && login.DefaultDatabase != "")
            {
                cmd.AppendFormat(" WITH DEFAULT_DATABASE={0}", GetQuoted(login.DefaultDatabase));
                withVar = true;
            }
            if (login.Language != null && login.Language != "")
            {
                if (withVar)
                {
                    cmd.AppendFormat(" ,DEFAULT_LANGUAGE={0}", GetQuoted(login.Language));
                }
                else
                {
                    cmd.AppendFormat(" WITH DEFAULT_LANGUAGE={0}", GetQuoted(login.Language));
                }
            }
            return CreateLoginExecute(cmd.ToString(), destination);
        }

        private Exception CreateSQLLogin(string initCmd, SqlConnection source, SqlConnection destination, Microsoft.SqlServer.Management.Smo.Login login)
        {
            StringBuilder cmd = new StringBuilder(initCmd);
            // With CopyPassword, the source hash is inserted as a 0x literal with HASHED;
            // otherwise the password is the empty literal ''. The WITH clause always exists, so
            // every later option starts with a comma. GetPasswordHash runs outside
            // CreateLoginExecute's try, so its exceptions escape Execute instead of being
            // returned.
            cmd.AppendFormat("CREATE LOGIN {0} WITH PASSWORD={1} ", GetQuoted(login.Name), CopyPassword ? GetPasswordHash(source, login) + " HASHED" : "''");
            if (CopySID)
            {
                cmd.AppendFormat(" ,SID={0}", GetHexString(login.Sid));
            }
            if (login.DefaultDatabase != null && login.DefaultDatabase != "")
            {
                cmd.AppendFormat(" ,DEFAULT_DATABASE={0}", GetQuoted(login.DefaultDatabase));
            }
            if (login.Language != null && login.Language != "")
            {
                cmd.AppendFormat(" ,DEFAULT_LANGUAGE={0}", GetQuoted(login.Language));
            }
            // Expiration and policy checks are on only when the source had them and the real hash
            // is copied; with an empty password both are forced off.
            if (login.PasswordExpirationEnabled && CopyPassword)
            {
                cmd.Append(" ,CHECK_EXPIRATION=ON");
            }
            else
            {
                cmd.Append(" ,CHECK_EXPIRATION=OFF");
            }
            if (login.PasswordPolicyEnforced && CopyPassword)
            {
                cmd.Append(" ,CHECK_POLICY=ON");
            }
            else
            {
                cmd.Append(" ,CHECK_POLICY=OFF");
            }
            if (login.Credential != null && login.Credential != "")
            {
                cmd.AppendFormat(" ,CREDENTIAL={0}", GetQuoted(login.Credential));
            }
            cmd.Append(";");
            // Without a copied password, the login is disabled right after it is created, in the
            // same batch after the semicolon.
            if (!CopyPassword)
            {
                cmd.AppendFormat("ALTER LOGIN {0} DISABLE", GetQuoted(login.Name));
            }
            return CreateLoginExecute(cmd.ToString(), destination);
        }

        /// <summary>
        /// Runs the batch in one transaction on the destination connection and commits only if
        /// ExecuteNonQuery succeeds. Any exception is rolled back when a transaction was begun and
        /// then returned rather than thrown; null means success.
        /// </summary>
        private static Exception CreateLoginExecute(string cmd, SqlConnection destination)
        {
            SqlTransaction Transaction = null;
            try
            {
                Transaction = destination.BeginTransaction();
                SqlCommand command = new SqlCommand(cmd, destination);
                command.Transaction = Transaction;
                command.ExecuteNonQuery();
                Transaction.Commit();
            }
            catch (Exception ex)
            {
                if (Transaction != null)
                {
                    Transaction.Rollback();
                }
                return ex;
            }
            return null;
        }

        
        /// <summary>
        /// Reads the hash through LOGINPROPERTY on the source connection, passing the login name as
        /// a parameter; the cast expects a byte array result.
        /// </summary>
        private static string GetPasswordHash(SqlConnection connection, Login login)
        {
            SqlCommand command = new SqlCommand("SELECT LOGINPROPERTY(@login,'PasswordHash')", connection);
            SqlParameter parameter = new SqlParameter("@login", login.Name);
            command.Parameters.Add(parameter);
            byte[] res = (byte[])command.ExecuteScalar();
            return GetHexString(res);
        }
        /// <summary>
        /// Each byte becomes two uppercase hex digits: the format pads to width two with a space,
        /// which is then turned into a zero, so bytes 10 and 255 give 0x0AFF; an empty array gives
        /// just 0x.
        /// </summary>
        private static string GetHexString(byte[] bytes)
        {
            var retval = new StringBuilder();
            retval.Append("0x");
            foreach (var item in bytes)
            {
                retval.Append(string.Format("{0,2:X}", item).Replace(' ', '0'));
            }
            return retval.ToString();
        }
        /// <summary>
        /// Brackets an identifier and doubles each closing bracket, so a]b becomes [a]]b]; a null
        /// identifier throws, which GetDeleteLogin's catch turns into its fallback.
        /// </summary>
        private static string GetQuoted(string identifier)
        {
            return '[' + identifier.Replace("]", "]]") + ']';
        }

        /// <summary>
        /// Iterator: nothing here runs until Execute enumerates it. Names are matched with the
        /// default case-sensitive comparison, so selected entries must match source names in case.
        /// </summary>
        private IEnumerable<Microsoft.SqlServer.Management.Smo.Login> GetLogins()
        {
            Server source = (Microsoft.SqlServer.Management.Smo.Server)SourceConnection.AcquireConnection(null);
            if(LoginsTransferred==SSISTransferLoginsTask.LoginsTransferred.AllLogins)
            {
                foreach(Login login in source.Logins)
                {
                    yield return login;
                }
            }
            else if(LoginsTransferred==SSISTransferLoginsTask.LoginsTransferred.SelectedLogins)
            {
                HashSet<string> transferredLogins = new HashSet<string>(SelectedLoginsDatabases);
                foreach(Login login in source.Logins)
                {
                    if(transferredLogins.Contains(login.Name))
                    {
                        yield return login;
                    }
                }
            }
            else if(LoginsTransferred==SSISTransferLoginsTask.LoginsTransferred.SelectedDatabases)
            {
                // Every database's users are visited, but only users in listed databases with a
                // mapped login add that login name. The set collapses duplicates, so a login used
                // in several listed databases is yielded once.
                HashSet<string> transferredLogins = new HashSet<string>();
                foreach (Database database in source.Databases)
                {
                    foreach (User user in database.Users)
                    {
                        if (user.Login != null && SelectedLoginsDatabases.Contains(database.Name))
                        {
                            transferredLogins.Add(user.Login);
                        }
                    }
                }
                foreach (Login login in source.Logins)
                {
                    if (transferredLogins.Contains(login.Name))
                    {
                        yield return login;
                    }
                }
            }
        }
    }
}
