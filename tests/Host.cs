/*
 * Starts two in-memory servers, registers them as the Source and Destination connections of a
 * CopyLoginsTask, and records the errors the task fires. The constructor initializes the task with
 * those connections, Execute points the task at both before each run, and Dispose stops both
 * servers and takes them out of the shared list that Windows-login lookups search.
 */
using System;
using System.Collections.Generic;
using Microsoft.SqlServer.Dts.Runtime;
using Microsoft.SqlServer.Management.Smo;
using SSISTransferLoginsTask;

namespace CopyLogins.Tests
{
    /// <summary>
    /// Joins a CopyLoginsTask to two stand-in servers as the SSIS runtime does, and keeps the errors it fires.
    /// </summary>
    internal sealed class Host : IDTSComponentEvents, IDisposable
    {
        public Host()
        {
            Connections.Add(new ConnectionManager("Source", Source.ConnectionContext.ConnectionString, Source));
            Connections.Add(new ConnectionManager("Destination", Destination.ConnectionContext.ConnectionString, Destination));
            Task.InitializeTask(Connections, null, null, null, null, null, null);
        }

        public Server Source { get; } = new Server();
        public Server Destination { get; } = new Server();
        public Connections Connections { get; } = new Connections();
        public CopyLoginsTask Task { get; } = new CopyLoginsTask();
        public List<string> Errors { get; } = new List<string>();

        public DTSExecResult Execute()
        {
            Task.SourceConnection = Connections["Source"];
            Task.DestinationConnection = Connections["Destination"];
            return Task.Execute(Connections, null, this, null, null);
        }

        public static Login Login(string name, LoginType type, byte sid)
        {
            // The SID is the given byte twice and the hash 2 followed by it, so tests tell logins
            // apart by Sid[0]; defaults are Sales and Deutsch with expiration and policy both on.
            return new Login { Name = name, LoginType = type, Sid = new[] { sid, sid }, PasswordHash = new byte[] { 2, sid }, DefaultDatabase = "Sales", Language = "Deutsch", PasswordExpirationEnabled = true, PasswordPolicyEnforced = true };
        }

        public void FireError(int errorCode, string subComponent, string description, string helpFile, int helpContext)
        {
            Errors.Add(description);
        }

        public void FireInformation(int informationCode, string subComponent, string description, string helpFile, int helpContext, ref bool fireAgain)
        {
        }

        public void Dispose()
        {
            Source.Dispose();
            Destination.Dispose();
        }
    }
}
