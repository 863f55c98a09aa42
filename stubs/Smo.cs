// Stand-in for SMO (Microsoft.SqlServer.Management.Smo): only the members that CopyLogins and its
// host call. Each Server is also a small in-memory SQL Server (TdsServer.cs) that answers
// System.Data.SqlClient on 127.0.0.1 at its ConnectionContext.ConnectionString.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Microsoft.SqlServer.Management.Smo
{
    public enum LoginType { WindowsUser, WindowsGroup, SqlLogin, Certificate, AsymmetricKey }

    public class Login
    {
        public string Name { get; set; }
        public bool IsSystemObject { get; set; }
        public LoginType LoginType { get; set; }
        public byte[] Sid { get; set; }
        public string DefaultDatabase { get; set; }
        public string Language { get; set; }
        public bool PasswordExpirationEnabled { get; set; }
        public bool PasswordPolicyEnforced { get; set; }
        public string Credential { get; set; }
        public string AsymmetricKey { get; set; }
        public string Certificate { get; set; }
        public bool IsDisabled { get; set; }
        /// <summary>What LOGINPROPERTY(name,'PasswordHash') answers.</summary>
        public byte[] PasswordHash { get; set; }
    }

    public class User
    {
        public string Login { get; set; }
    }

    public class Database
    {
        public string Name { get; set; }
        public List<User> Users { get; } = new List<User>();
    }

    public class ServerConnection
    {
        public string ConnectionString { get; internal set; }
    }

    public partial class Server : IDisposable
    {
        private static readonly List<Server> _Running = new List<Server>();
        private readonly TcpListener _Listener = new TcpListener(IPAddress.Loopback, 0);

        /// <summary>
        /// SMO's Server() means the local default instance; this stub instead listens on a free
        /// loopback port and sets its connection string there with fixed sa credentials.
        /// </summary>
        public Server()
        {
            _Listener.Start();
            int port = ((IPEndPoint)_Listener.LocalEndpoint).Port;
            ConnectionContext.ConnectionString = "Data Source=127.0.0.1," + port + ";User ID=sa;Password=sa;Encrypt=false;Pooling=false";
            lock (_Running)
            {
                _Running.Add(this);
            }
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public ServerConnection ConnectionContext { get; } = new ServerConnection();
        /// <summary>
        /// Plain lists here, where SMO gives a LoginCollection and a DatabaseCollection read from
        /// the server.
        /// </summary>
        public List<Login> Logins { get; } = new List<Login>();
        public List<Database> Databases { get; } = new List<Database>();

        public void Dispose()
        {
            lock (_Running)
            {
                _Running.Remove(this);
            }
            _Listener.Stop();
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _Listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
