// Stand-in for the SSIS runtime (Microsoft.SqlServer.Dts.Runtime and .Runtime.Design), a host
// program that no registry serves: only the members that CopyLogins and its host call.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;

namespace Microsoft.SqlServer.Dts.Runtime
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DtsTaskAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public string IconResource { get; set; }
        public string TaskType { get; set; }
        public string UITypeName { get; set; }
    }

    public enum DTSExecResult { Success, Failure }

    public abstract class Task
    {
        public virtual DTSExecResult Validate(Connections connections, VariableDispenser variableDispenser, IDTSComponentEvents componentEvents, IDTSLogging log)
        {
            return DTSExecResult.Success;
        }

        public virtual DTSExecResult Execute(Connections connections, VariableDispenser variableDispenser, IDTSComponentEvents componentEvents, IDTSLogging log, object transaction)
        {
            return DTSExecResult.Success;
        }

        public virtual void InitializeTask(Connections connections, VariableDispenser variableDispenser, IDTSInfoEvents events, IDTSLogging log, EventInfos eventInfos, LogEntryInfos logEntryInfos, ObjectReferenceTracker refTracker)
        {
        }
    }

    public interface IDTSComponentPersist
    {
        void SaveToXML(XmlDocument doc, IDTSInfoEvents infoEvents);
        void LoadFromXML(XmlElement node, IDTSInfoEvents infoEvents);
    }

    /// <summary>The host adds the package's connection managers.</summary>
    public class Connections : List<ConnectionManager>
    {
        public ConnectionManager this[string name]
        {
            // An unknown name gives null in this stub, unlike the SSIS Connections collection,
            // which throws; Contains relies on that null.
            get { return Find(c => c.Name == name); }
        }

        public bool Contains(string name)
        {
            return this[name] != null;
        }
    }

    public class ConnectionManager
    {
        private readonly object _Connection;

        /// <summary>A connection manager that hands out the connection object the host gives it.</summary>
        public ConnectionManager(string name, string connectionString, object connection)
        {
            Name = name;
            ConnectionString = connectionString;
            _Connection = connection;
        }

        public string Name { get; set; }
        public string ConnectionString { get; set; }

        public object AcquireConnection(object txn)
        {
            // This stub ignores txn and returns the object given to the constructor, whereas an
            // SSIS connection manager creates the connection itself.
            return _Connection;
        }
    }

    public interface IDTSComponentEvents
    {
        void FireError(int errorCode, string subComponent, string description, string helpFile, int helpContext);
        void FireInformation(int informationCode, string subComponent, string description, string helpFile, int helpContext, ref bool fireAgain);
    }

    public interface IDTSInfoEvents { }
    public interface IDTSLogging { }
    public class VariableDispenser { }
    public class EventInfos { }
    public class LogEntryInfos { }
    public class ObjectReferenceTracker { }

    public class TaskHost
    {
        public object InnerObject { get; set; }
    }
}

namespace Microsoft.SqlServer.Dts.Runtime.Design
{
    public interface IDtsTaskUI
    {
        void Initialize(Microsoft.SqlServer.Dts.Runtime.TaskHost taskHost, IServiceProvider serviceProvider);
        ContainerControl GetView();
        void Delete(IWin32Window parentWindow);
        void New(IWin32Window parentWindow);
    }
}
