// Stand-in for SQL Server itself: each SMO stand-in Server answers the TDS that Mono's
// System.Data.SqlClient speaks and runs the T-SQL that CopyLoginsTask writes on its own Logins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.SqlServer.Management.Smo
{
    public partial class Server
    {
        private const string _Name = @"(\[(?:[^\]]|\]\])*\]|\w+)";
        private static readonly byte[] _Collation = { 9, 4, 0xD0, 0, 0x34 };

        private class SqlError : Exception
        {
            public SqlError(int number, string message) : base(message)
            {
                Number = number;
            }

            public int Number { get; }
        }

        private void Serve(TcpClient client)
        {
            List<Action> undo = null; // what a ROLLBACK undoes, while a transaction is open
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    var reader = new BinaryReader(stream);
                    byte type;
                    byte[] message;
                    while ((message = Read(reader, out type)) != null)
                    {
                        var reply = new BinaryWriter(new MemoryStream());
                        int start = type == 0x12 || type == 0x10 ? 0 : BitConverter.ToInt32(message, 0);
                        switch (type)
                        {
                            case 0x12: // PRELOGIN: VERSION, and ENCRYPTION not supported
                                reply.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 14, 0, 0, 0, 0, 0, 2 });
                                break;
                            case 0x10: // LOGIN7: any user and password
                                Token(reply, 0xAD, b => { b.Write(new byte[] { 1, 0x74, 0, 0, 4 }); Text(b, "SQL Server stand-in", false); b.Write(14); });
                                Token(reply, 0xE3, b => { b.Write((byte)4); Text(b, "4096", false); Text(b, "4096", false); });
                                Token(reply, 0xE3, b => { b.Write(new byte[] { 7, 5 }); b.Write(_Collation); b.Write((byte)0); });
                                Done(reply, 0);
                                break;
                            case 0x0E:
                                undo = Transaction(BitConverter.ToUInt16(message, start), undo, reply);
                                break;
                            case 0x01:
                                Run(Encoding.Unicode.GetString(message, start, message.Length - start), null, undo, reply);
                                break;
                            case 0x03:
                                Dictionary<string, object> parameters = Parameters(message, start + 6);
                                Run((string)parameters["@0"], parameters, undo, reply);
                                break;
                            default:
                                Done(reply, 0x20);
                                break;
                        }
                        byte[] payload = ((MemoryStream)reply.BaseStream).ToArray();
                        stream.Write(new byte[] { 4, 1, (byte)((payload.Length + 8) >> 8), (byte)(payload.Length + 8), 0, 0, 1, 0 }, 0, 8);
                        stream.Write(payload, 0, payload.Length);
                    }
                }
                catch (Exception)
                {
                    // a closed connection or a message it cannot read ends the connection
                }
            }
        }

        private static byte[] Read(BinaryReader reader, out byte type)
        {
            var payload = new MemoryStream();
            byte[] header;
            do
            {
                header = reader.ReadBytes(8);
                if (header.Length < 8)
                {
                    type = 0;
                    return null;
                }
                byte[] body = reader.ReadBytes((header[2] << 8 | header[3]) - 8);
                payload.Write(body, 0, body.Length);
            }
            while ((header[1] & 1) == 0);
            type = header[0];
            return payload.ToArray();
        }

        private static void Token(BinaryWriter reply, byte token, Action<BinaryWriter> body)
        {
            var buffer = new MemoryStream();
            body(new BinaryWriter(buffer));
            reply.Write(token);
            reply.Write((ushort)buffer.Length);
            reply.Write(buffer.ToArray());
        }

        private static void Text(BinaryWriter writer, string text, bool longText)
        {
            if (longText)
            {
                writer.Write((ushort)text.Length);
            }
            else
            {
                writer.Write((byte)text.Length);
            }
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void Done(BinaryWriter reply, ushort status)
        {
            reply.Write((byte)0xFD);
            reply.Write(status);
            reply.Write((ushort)0);
            reply.Write(0L);
        }

        private List<Action> Transaction(ushort request, List<Action> undo, BinaryWriter reply)
        {
            // 5 begins, 7 commits, 8 rolls back; the ENVCHANGE types are 8, 9 and 10
            var descriptor = new byte[] { 8, 1, 0, 0, 0, 0, 0, 0, 0 };
            Token(reply, 0xE3, b => { b.Write((byte)(request == 5 ? 8 : request + 2)); b.Write(request == 5 ? descriptor : new byte[] { 0 }); b.Write(request == 5 ? new byte[] { 0 } : descriptor); });
            Done(reply, 0);
            if (request == 8 && undo != null)
            {
                lock (_Running)
                {
                    undo.Reverse();
                    undo.ForEach(step => step());
                }
            }
            return request == 5 ? new List<Action>() : null;
        }

        private static Dictionary<string, object> Parameters(byte[] message, int position)
        {
            // sp_executesql's @stmt and @params come unnamed: they are kept as @0 and @1
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (position < message.Length)
            {
                string name = Encoding.Unicode.GetString(message, position + 1, message[position] * 2);
                position += 2 + message[position] * 2;
                bool text = message[position] == 0xE7;
                position += text ? 8 : 3;
                int length = BitConverter.ToUInt16(message, position);
                byte[] value = length == 0xFFFF ? null : message.Skip(position + 2).Take(length).ToArray();
                position += 2 + (value == null ? 0 : length);
                parameters[name == "" ? "@" + parameters.Count : name] = text && value != null ? Encoding.Unicode.GetString(value) : (object)value;
            }
            return parameters;
        }

        /// <summary>
        /// The first failing statement here ends the rest of the batch with one error, while SQL
        /// Server by default goes on with later statements after statement-level errors.
        /// </summary>
        private void Run(string sql, Dictionary<string, object> parameters, List<Action> undo, BinaryWriter reply)
        {
            lock (_Running)
            {
                try
                {
                    // statements end at ';' outside brackets and quotes; each is spelt with single spaces
                    foreach (Match statement in Regex.Matches(sql, @"(\[(?:[^\]]|\]\])*\]|'(?:[^']|'')*'|[^;])+"))
                    {
                        string text = string.Join(" ", Regex.Matches(statement.Value, @"\[(?:[^\]]|\]\])*\]|'(?:[^']|'')*'|[\w@.]+|\S").Cast<Match>());
                        if (text != "")
                        {
                            Statement(text, parameters, undo ?? new List<Action>(), reply);
                        }
                    }
                    Done(reply, 0x10);
                }
                catch (Exception error)
                {
                    int number = error is SqlError ? ((SqlError)error).Number : 102;
                    Token(reply, 0xAA, b => { b.Write(number); b.Write(new byte[] { 1, 16 }); Text(b, error.Message, true); Text(b, "CopyLogins", false); Text(b, "", false); b.Write(1); });
                    Done(reply, 2);
                }
            }
        }

        private void Statement(string text, Dictionary<string, object> parameters, List<Action> undo, BinaryWriter reply)
        {
            Match match;
            if ((match = Parse(text, "CREATE LOGIN {0}(?: FROM (?:(WINDOWS)|CERTIFICATE {0}|ASYMMETRIC KEY {0}))?(?: WITH (.+))?")).Success)
            {
                Create(match, undo);
            }
            else if ((match = Parse(text, "DROP LOGIN {0}")).Success)
            {
                // This stub drops a login that owns a database or has open sessions, both of which
                // SQL Server refuses.
                Login login = Find(match, "drop");
                int index = Logins.IndexOf(login);
                Logins.RemoveAt(index);
                undo.Add(() => Logins.Insert(index, login));
            }
            else if ((match = Parse(text, "ALTER LOGIN {0} DISABLE")).Success)
            {
                Login login = Find(match, "alter");
                bool wasDisabled = login.IsDisabled;
                login.IsDisabled = true;
                undo.Add(() => login.IsDisabled = wasDisabled);
            }
            else if ((match = Parse(text, @"SELECT name FROM sys\.server_principals WHERE sid = (@\w+)")).Success)
            {
                var sid = (byte[])parameters[match.Groups[1].Value];
                Login login = Logins.Find(l => l.Sid.SequenceEqual(sid));
                Column(reply, 0xE7, "name", login != null, login == null ? null : Encoding.Unicode.GetBytes(login.Name));
            }
            else if ((match = Parse(text, @"SELECT LOGINPROPERTY \( (@\w+) , 'PasswordHash' \)")).Success)
            {
                var name = (string)parameters[match.Groups[1].Value];
                Login login = Logins.Find(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
                // The stored hash comes back for a login of any kind here, while SQL Server gives
                // NULL for logins that are not SQL logins.
                Column(reply, 0xA5, "", true, login == null ? null : login.PasswordHash);
            }
            else
            {
                // Only the statement shapes above run in this stub; SQL Server would run any valid
                // T-SQL.
                throw new SqlError(102, "The SQL Server stand-in does not run: " + text);
            }
        }

        private static Match Parse(string text, string pattern)
        {
            return Regex.Match(text, "^" + string.Format(pattern, _Name) + "$", RegexOptions.IgnoreCase);
        }

        private void Create(Match match, List<Action> undo)
        {
            var login = new Login { Name = Unquote(match.Groups[1].Value), LoginType = LoginType.SqlLogin, Sid = Guid.NewGuid().ToByteArray() };
            if (match.Groups[2].Success)
            {
                // no Windows to ask: a Windows login of that name on any stand-in server gives kind and SID
                Login known = _Running.SelectMany(s => s.Logins).FirstOrDefault(l => (l.LoginType == LoginType.WindowsUser || l.LoginType == LoginType.WindowsGroup) && string.Equals(l.Name, login.Name, StringComparison.OrdinalIgnoreCase));
                // A name known on no running server still becomes a Windows user with a new SID
                // here, where SQL Server rejects a name Windows cannot resolve.
                login.LoginType = known == null ? LoginType.WindowsUser : known.LoginType;
                login.Sid = known == null ? login.Sid : known.Sid;
            }
            else if (match.Groups[3].Success)
            {
                // The certificate or key is not looked up here, while SQL Server fails when no
                // such one exists in master.
                login.LoginType = LoginType.Certificate;
                login.Certificate = Unquote(match.Groups[3].Value);
            }
            else if (match.Groups[4].Success)
            {
                login.LoginType = LoginType.AsymmetricKey;
                login.AsymmetricKey = Unquote(match.Groups[4].Value);
            }
            bool emptyPassword = false;
            foreach (Match option in Regex.Matches(match.Groups[5].Value, @"(\w+) = ('(?:[^']|'')*'|\S+)( HASHED)?"))
            {
                string value = option.Groups[2].Value;
                switch (option.Groups[1].Value.ToUpperInvariant())
                {
                    // A plain password is hashed here as unsalted SHA-512 of its UTF-16 text,
                    // unlike SQL Server's salted hash, so the bytes differ from a real server's.
                    case "PASSWORD": login.PasswordHash = option.Groups[3].Success ? Hex(value) : SHA512.Create().ComputeHash(Encoding.Unicode.GetBytes(Unquote(value))); emptyPassword = value == "''"; break;
                    case "SID": login.Sid = Hex(value); break;
                    case "DEFAULT_DATABASE": login.DefaultDatabase = Unquote(value); break;
                    case "DEFAULT_LANGUAGE": login.Language = Unquote(value); break;
                    case "CHECK_EXPIRATION": login.PasswordExpirationEnabled = value.ToUpperInvariant() == "ON"; break;
                    case "CHECK_POLICY": login.PasswordPolicyEnforced = value.ToUpperInvariant() == "ON"; break;
                    case "CREDENTIAL": login.Credential = Unquote(value); break;
                    default: throw new SqlError(102, "The SQL Server stand-in has no option " + option.Value);
                }
            }
            if (emptyPassword && login.PasswordPolicyEnforced)
            {
                throw new SqlError(15118, "Password validation failed. The password does not meet the operating system policy requirements because it is too short.");
            }
            if (login.PasswordExpirationEnabled && !login.PasswordPolicyEnforced)
            {
                throw new SqlError(15122, "The CHECK_EXPIRATION option cannot be used when CHECK_POLICY is OFF.");
            }
            if (Logins.Exists(l => string.Equals(l.Name, login.Name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new SqlError(15025, string.Format("The server principal '{0}' already exists.", login.Name));
            }
            if (Logins.Exists(l => l.Sid.SequenceEqual(login.Sid)))
            {
                throw new SqlError(15433, "Supplied parameter sid is in use.");
            }
            Logins.Add(login);
            undo.Add(() => Logins.Remove(login));
        }

        private Login Find(Match match, string verb)
        {
            string name = Unquote(match.Groups[1].Value);
            Login login = Logins.Find(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
            if (login == null)
            {
                throw new SqlError(15151, string.Format("Cannot {0} the login '{1}', because it does not exist or you do not have permission.", verb, name));
            }
            return login;
        }

        private static void Column(BinaryWriter reply, byte type, string name, bool row, byte[] value)
        {
            reply.Write(new byte[] { 0x81, 1, 0, 0, 0, 0, 0, 1, 0, type, 0, 1 });
            if (type == 0xE7)
            {
                reply.Write(_Collation);
            }
            Text(reply, name, false);
            if (row)
            {
                reply.Write((byte)0xD1);
                reply.Write((ushort)(value == null ? 0xFFFF : value.Length));
                reply.Write(value ?? new byte[0]);
            }
        }

        private static string Unquote(string token)
        {
            if (!token.StartsWith("[") && !token.StartsWith("'"))
            {
                return token;
            }
            string close = token[0] == '[' ? "]" : "'";
            return token.Substring(1, token.Length - 2).Replace(close + close, close);
        }

        private static byte[] Hex(string token)
        {
            return Enumerable.Range(1, token.Length / 2 - 1).Select(i => Convert.ToByte(token.Substring(i * 2, 2), 16)).ToArray();
        }
    }
}
