/*
 * Runs CopyLoginsTask end to end between the two in-memory servers a Host starts, and checks the
 * logins the destination ends up with. Each test fills the Source and Destination logins and
 * databases, sets the task's options, calls Host.Execute and then reads the destination's Logins
 * list and the errors Host kept. The checks cover which logins are chosen, which attributes travel
 * with CopySID and CopyPassword, how a clashing login is handled under each IfObjectExists value,
 * and whether a failed overwrite leaves the destination as it was.
 */
using System;
using System.Linq;
using Microsoft.SqlServer.Dts.Runtime;
using Microsoft.SqlServer.Management.Smo;
using SSISTransferLoginsTask;
using Xunit;

namespace CopyLogins.Tests
{
    public class ExecuteTests
    {
        [Fact]
        public void AllLoginsButSystemOnesArriveWithTheirKindSidPasswordAndDefaults()
        {
            using (var host = new Host())
            {
                host.Source.Logins.Add(Host.Login("sa", LoginType.SqlLogin, 1));
                // sa is flagged as a system object, so the name check below proves it is left out.
                host.Source.Logins[0].IsSystemObject = true;
                foreach (LoginType type in Enum.GetValues(typeof(LoginType)))
                {
                    // One login per LoginType, named after it, with SID bytes of the enum value
                    // plus 2: WindowsUser gets 2,2 and AsymmetricKey 6,6, and the list runs sa,
                    // WindowsUser, WindowsGroup, SqlLogin, Certificate, AsymmetricKey.
                    host.Source.Logins.Add(Host.Login(type.ToString(), type, (byte)(type + 2)));
                }
                // By that order, indexes 4 and 5 are the Certificate and AsymmetricKey logins.
                host.Source.Logins[4].Certificate = "SignCert";
                host.Source.Logins[5].AsymmetricKey = "SignKey";
                host.Task.CopySID = true;
                host.Task.CopyPassword = true;

                Assert.Equal(DTSExecResult.Success, host.Execute());

                Assert.Equal(host.Source.Logins.Skip(1).Select(l => l.Name), host.Destination.Logins.Select(l => l.Name));
                foreach (Login copy in host.Destination.Logins)
                {
                    Login login = host.Source.Logins.Single(l => l.Name == copy.Name);
                    // Certificate and AsymmetricKey are the last enum members, so >= picks the
                    // key-mapped logins; they get a new SID even with CopySID, while Windows
                    // logins keep theirs because the destination takes a Windows login's SID from
                    // the same-named login on the source server.
                    bool fromKey = login.LoginType >= LoginType.Certificate;
                    Assert.Equal(login.LoginType, copy.LoginType);
                    Assert.Equal(!fromKey, login.Sid.SequenceEqual(copy.Sid));
                    // A null hash on the other kinds shows no PASSWORD option was sent for them,
                    // since the destination sets a hash only from one.
                    Assert.Equal(login.LoginType == LoginType.SqlLogin ? login.PasswordHash : null, copy.PasswordHash);
                    Assert.Equal(fromKey ? null : login.DefaultDatabase, copy.DefaultDatabase);
                    Assert.Equal(fromKey ? null : login.Language, copy.Language);
                    Assert.Equal(login.Certificate + login.AsymmetricKey, copy.Certificate + copy.AsymmetricKey);
                    // SQL logins must have both checks on; every other kind must have at least one
                    // of the two off.
                    Assert.Equal(login.LoginType == LoginType.SqlLogin, copy.PasswordExpirationEnabled && copy.PasswordPolicyEnforced);
                    Assert.False(copy.IsDisabled);
                }
            }
        }

        [Theory]
        [InlineData(LoginsTransferred.SelectedLogins, "report", "report")]
        [InlineData(LoginsTransferred.SelectedDatabases, "Sales", "app")]
        public void SelectedLoginsOrDatabasesCopyOnlyTheirLoginsDisabledUnderNewSidsWithoutCopySidAndPassword(LoginsTransferred mode, string selected, string copied)
        {
            using (var host = new Host())
            {
                host.Source.Logins.Add(Host.Login("app", LoginType.SqlLogin, 7));
                host.Source.Logins.Add(Host.Login("report", LoginType.SqlLogin, 8));
                host.Source.Databases.Add(new Database { Name = "Sales", Users = { new User { Login = "app" } } });
                // app is a user only in Sales and report only in HR, so each InlineData row
                // expects exactly one copied login; HR also holds a user with no login.
                host.Source.Databases.Add(new Database { Name = "HR", Users = { new User { Login = "report" }, new User() } });
                host.Task.LoginsTransferred = mode;
                host.Task.SelectedLoginsDatabases = new[] { selected };

                Assert.Equal(DTSExecResult.Success, host.Execute());

                Login copy = host.Destination.Logins.Single();
                Assert.Equal(copied, copy.Name);
                Assert.True(copy.IsDisabled);
                // xUnit compares the two byte arrays by content, so this proves a new SID was
                // made.
                Assert.NotEqual(host.Source.Logins.Single(l => l.Name == copied).Sid, copy.Sid);
            }
        }

        [Theory]
        [InlineData(IfObjectExists.Skipp)]
        [InlineData(IfObjectExists.Overwrite)]
        [InlineData(IfObjectExists.Fail)]
        public void ALoginOnTheDestinationIsSkippedOverwrittenOrFailsTheTask(IfObjectExists ifObjectExists)
        {
            using (var host = new Host())
            {
                host.Source.Logins.Add(Host.Login("app", LoginType.SqlLogin, 7));
                host.Source.Logins.Add(Host.Login(@"CORP\ann", LoginType.WindowsUser, 9));
                host.Destination.Logins.Add(Host.Login("APP", LoginType.SqlLogin, 1));
                // APP differs from app only in case and OLDCORP\ann shares CORP\ann's SID 9,9, so
                // one source login clashes by name and the other by SID.
                host.Destination.Logins.Add(Host.Login(@"OLDCORP\ann", LoginType.WindowsUser, 9));
                host.Task.CopySID = true;
                host.Task.CopyPassword = true;
                host.Task.IfObjectExists = ifObjectExists;
                bool overwrite = ifObjectExists == IfObjectExists.Overwrite;

                Assert.Equal(ifObjectExists == IfObjectExists.Fail ? DTSExecResult.Failure : DTSExecResult.Success, host.Execute());

                Assert.Equal(overwrite ? new[] { "app", @"CORP\ann" } : new[] { "APP", @"OLDCORP\ann" }, host.Destination.Logins.Select(l => l.Name));
                // Sid[0] is 7 when app was recreated with the source SID and stays 1 when the old
                // APP was kept.
                Assert.Equal(overwrite ? 7 : 1, host.Destination.Logins[0].Sid[0]);
                Assert.Equal(ifObjectExists == IfObjectExists.Fail, host.Errors.Any(e => e.StartsWith("The server principal 'app' already exists.")));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AnOverwriteThatFailsStopsTheTaskOnlyWithStopOnError(bool stopOnError)
        {
            using (var host = new Host())
            {
                host.Source.Logins.Add(Host.Login("app", LoginType.SqlLogin, 7));
                host.Source.Logins.Add(Host.Login("report", LoginType.SqlLogin, 8));
                host.Destination.Logins.Add(Host.Login("app", LoginType.SqlLogin, 1));
                // other already holds SID 7,7, so recreating app with CopySID fails with error
                // 15433 after the old app was dropped.
                host.Destination.Logins.Add(Host.Login("other", LoginType.SqlLogin, 7));
                host.Task.CopySID = true;
                host.Task.IfObjectExists = IfObjectExists.Overwrite;
                host.Task.StopOnError = stopOnError;

                Assert.Equal(stopOnError ? DTSExecResult.Failure : DTSExecResult.Success, host.Execute());

                Assert.StartsWith("Supplied parameter sid is in use.", host.Errors.Single());
                // The old app is back in first place, so the failed overwrite was undone; only
                // without StopOnError does report follow as a third login.
                Assert.Equal(new[] { "app", "other" }, host.Destination.Logins.Take(2).Select(l => l.Name));
                Assert.Equal(stopOnError ? 2 : 3, host.Destination.Logins.Count);
            }
        }
    }
}
