// Stand-in for Reporting Services and the SQL Server that holds its ReportServer database, over one SQLite file:
// a TDS listener on 127.0.0.1:1433 that runs the statements it gets on SQLite (the file attached as schema dbo),
// and at http://127.0.0.1:8081/ReportServer/ the SOAP service ReportService2010.asmx and URL access rendering.
// Usage: ReportServer <database file> <seed script>; the file is made afresh from the seed at each start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;

namespace ReportServer
{
    class Program
    {
        static readonly XNamespace Ns = "http://schemas.microsoft.com/sqlserver/reporting/2010/03/01/ReportServer";
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static string database;

        static void Main(string[] args)
        {
            database = Path.GetFullPath(args[0]);
            File.Delete(database);
            Query(File.ReadAllText(args[1]));
            TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            new Thread(() => { while (true) { TcpClient client = listener.AcceptTcpClient(); new Thread(() => Tds(client)).Start(); } }).Start();
            HttpListener http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:8081/ReportServer/");
            http.Start();
            while (true)
            {
                Serve(http.GetContext());
            }
        }

        class Result
        {
            public string[] Columns;
            public List<object[]> Rows = new List<object[]>();
            public int Affected;
        }

        static Result Query(string sql, params string[] parameters)
        {
            using (SqliteConnection con = new SqliteConnection("Data Source=:memory:"))
            {
                con.Open();
                SqliteCommand attach = new SqliteCommand("ATTACH DATABASE @file AS dbo", con);
                attach.Parameters.AddWithValue("@file", database);
                attach.ExecuteNonQuery();
                SqliteCommand cmd = new SqliteCommand(sql, con);
                for (int i = 0; i < parameters.Length; i += 2)
                {
                    cmd.Parameters.AddWithValue(parameters[i], (object)parameters[i + 1] ?? DBNull.Value);
                }
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    Result result = new Result { Columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray() };
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        result.Rows.Add(row);
                    }
                    result.Affected = result.Columns.Length > 0 ? result.Rows.Count : reader.RecordsAffected;
                    return result;
                }
            }
        }

        // One client of the TDS listener: prelogin, login7, SQL batch and RPC sp_executesql, each answered in one message.
        static void Tds(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    bool wide = false;
                    byte type;
                    byte[] message;
                    while ((message = Receive(stream, out type)) != null)
                    {
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter w = new BinaryWriter(reply, Encoding.Unicode);
                        BinaryReader r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
                        if (type == 0x12)
                        {
                            w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 10, 0, 0, 0, 0, 0, 2 });
                        }
                        else if (type == 0x10)
                        {
                            // The login's user name and password are never read, so every login
                            // succeeds, and the reply always names ReportServer as the database.
                            // SQL Server instead checks the credentials and switches to the
                            // requested database.
                            wide = message[7] >= 0x72;
                            EnvChange(w, 1, "ReportServer", "master");
                            w.Write((byte)0xE3); w.Write((short)8); w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0);
                            EnvChange(w, 4, "4096", "4096");
                            w.Write((byte)0xAD); w.Write((short)(10 + 2 * "ReportServer".Length)); w.Write((byte)1);
                            w.Write(new byte[] { message[7], message[6], message[5], message[4] });
                            Text(w, "ReportServer"); w.Write(new byte[] { 10, 0, 0, 0 });
                            Done(w, wide, 0);
                        }
                        else if (type == 1 || type == 3)
                        {
                            if (wide)
                            {
                                r.ReadBytes(r.ReadInt32() - 4);
                            }
                            Result result;
                            if (type == 1)
                            {
                                result = Query(Encoding.Unicode.GetString(r.ReadBytes(message.Length - (int)r.BaseStream.Position)));
                            }
                            else
                            {
                                // The procedure name or ID is skipped unchecked, so every RPC is
                                // run as sp_executesql. The declared parameter types are ignored
                                // and each value is bound as text, whereas SQL Server runs the
                                // named procedure and types each parameter as declared.
                                int length = r.ReadUInt16();
                                r.ReadBytes(length == 0xFFFF ? 4 : 2 * length + 2);
                                List<string> values = new List<string>();
                                while (r.BaseStream.Position < message.Length)
                                {
                                    values.Add(new string(r.ReadChars(r.ReadByte())));
                                    r.ReadByte();
                                    values.Add(Value(r));
                                }
                                result = Query(values[1], values.Skip(4).ToArray());
                            }
                            if (result.Columns.Length > 0)
                            {
                                w.Write((byte)0x81); w.Write((short)result.Columns.Length);
                                foreach (string column in result.Columns)
                                {
                                    // Every column is described as nvarchar(4000), and every value
                                    // is sent as its string form. SQL Server sends each column's
                                    // own type.
                                    w.Write(new byte[wide ? 4 : 2]); w.Write((short)1); w.Write((byte)0xE7); w.Write((short)8000); w.Write(Collation); Text(w, column);
                                }
                                foreach (object[] row in result.Rows)
                                {
                                    w.Write((byte)0xD1);
                                    foreach (object field in row)
                                    {
                                        byte[] bytes = Encoding.Unicode.GetBytes(Convert.ToString(field));
                                        w.Write((ushort)(field is DBNull ? 0xFFFF : bytes.Length)); w.Write(bytes);
                                    }
                                }
                            }
                            Done(w, wide, result.Affected);
                        }
                        byte[] data = reply.ToArray();
                        for (int offset = 0, id = 1; offset == 0 || offset < data.Length; offset += 4088, id++)
                        {
                            int size = Math.Min(4088, data.Length - offset);
                            stream.Write(new byte[] { 4, (byte)(offset + size == data.Length ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, (byte)id, 0 });
                            stream.Write(data, offset, size);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On any error the connection is closed and the message goes only to the console,
                // whereas SQL Server answers with an ERROR token and keeps the connection.
                Console.Error.WriteLine(ex.Message);
            }
        }

        // A whole message: packets up to the one whose status has the end-of-message bit.
        static byte[] Receive(NetworkStream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                {
                    type = 0;
                    return null;
                }
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(data);
                message.Write(data);
            } while ((header[1] & 1) == 0);
            type = header[0];
            return message.ToArray();
        }

        // An RPC parameter's value: nvarchar or nchar (PLP when its length is max), or ntext.
        static string Value(BinaryReader r)
        {
            byte type = r.ReadByte();
            int length;
            if (type == 0x63)
            {
                r.ReadBytes(9);
                length = r.ReadInt32();
            }
            else if (type == 0xE7 || type == 0xEF)
            {
                length = r.ReadUInt16();
                r.ReadBytes(5);
                if (length == 0xFFFF)
                {
                    r.ReadUInt64();
                    MemoryStream plp = new MemoryStream();
                    for (int chunk; (chunk = r.ReadInt32()) > 0;)
                    {
                        plp.Write(r.ReadBytes(chunk));
                    }
                    return Encoding.Unicode.GetString(plp.ToArray());
                }
                length = r.ReadUInt16();
            }
            else
            {
                throw new NotSupportedException("TDS type " + type);
            }
            return length == 0xFFFF || length < 0 ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
        }

        static void Text(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(text.ToCharArray());
        }

        static void EnvChange(BinaryWriter w, byte type, string value, string old)
        {
            w.Write((byte)0xE3); w.Write((short)(3 + 2 * (value.Length + old.Length))); w.Write(type);
            Text(w, value); Text(w, old);
        }

        static void Done(BinaryWriter w, bool wide, int count)
        {
            w.Write((byte)0xFD); w.Write((short)0x10); w.Write((short)0);
            if (wide) w.Write((long)count); else w.Write(count);
        }

        static string[] Item(string path)
        {
            object[] row = Query("SELECT Content, Property, Parameter FROM dbo.Catalog WHERE Path = @Path", "@Path", path).Rows.FirstOrDefault();
            if (row == null)
            {
                throw new Exception("The item '" + path + "' cannot be found.");
            }
            return row.Select(Convert.ToString).ToArray();
        }

        // The Parameter column as the report server computes it from a definition.
        static XElement Parameters(XElement rdl)
        {
            XNamespace r = rdl.Name.Namespace;
            return new XElement("Parameters", from p in rdl.Descendants(r + "ReportParameter")
                                              let name = (string)p.Attribute("Name")
                                              select new XElement("Parameter", new XElement("Name", name),
                                                  new XElement("ValidValuesQueryBased", p.Descendants(r + "DataSetReference").Any().ToString()),
                                                  new XElement("UsedInQuery", rdl.Descendants(r + "QueryParameter").Any(q => q.Value.Contains("Parameters!" + name + ".")).ToString())));
        }

        static void Serve(HttpListenerContext context)
        {
            // Requests are served without any authentication, unlike Reporting Services, which by
            // default requires Windows authentication.
            bool soap = context.Request.HttpMethod == "POST";
            string body;
            try
            {
                body = soap ? Envelope(Answer(XElement.Load(context.Request.InputStream).Element(Soap + "Body").Elements().First())) : Render(context.Request.RawUrl);
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                body = soap ? Envelope(new XElement(Soap + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", ex.Message))) : WebUtility.HtmlEncode(ex.Message);
            }
            context.Response.ContentType = (soap ? "text/xml" : "text/html") + "; charset=utf-8";
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        static string Envelope(XElement content)
        {
            return new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", content)).ToString();
        }

        static XElement Answer(XElement operation)
        {
            string name = operation.Name.LocalName, path = operation.Element(Ns + "ItemPath").Value;
            string[] item = Item(path);
            XElement answer;
            switch (name)
            {
                case "GetItemParameters":
                    answer = new XElement(Ns + "Parameters", from p in XElement.Parse(item[2]).Elements("Parameter")
                                                             select new XElement(Ns + "ItemParameter", new XElement(Ns + "Name", (string)p.Element("Name")),
                                                                 new XElement(Ns + "ValidValuesQueryBased", ((string)p.Element("ValidValuesQueryBased")).ToLower())));
                    break;
                case "GetItemDataSources":
                    XElement rdl = XElement.Parse(item[0]);
                    answer = new XElement(Ns + "DataSources", from d in rdl.Descendants(rdl.Name.Namespace + "DataSource")
                                                              select new XElement(Ns + "DataSource", new XElement(Ns + "Name", (string)d.Attribute("Name"))));
                    break;
                case "GetProperties":
                    XElement properties = XElement.Parse(item[1]);
                    answer = new XElement(Ns + "Values", from n in operation.Descendants(Ns + "Name")
                                                         where properties.Element(n.Value) != null
                                                         select new XElement(Ns + "Property", new XElement(Ns + "Name", n.Value), new XElement(Ns + "Value", properties.Element(n.Value).Value)));
                    break;
                case "GetItemDefinition":
                    answer = new XElement(Ns + "Definition", Convert.ToBase64String(Encoding.UTF8.GetBytes(item[0])));
                    break;
                case "SetItemDefinition":
                    string definition = Encoding.UTF8.GetString(Convert.FromBase64String(operation.Element(Ns + "Definition").Value));
                    Query("UPDATE dbo.Catalog SET Content = @Content, Parameter = @Parameter WHERE Path = @Path",
                          "@Content", definition, "@Parameter", Parameters(XElement.Parse(definition)).ToString(), "@Path", path);
                    // The response carries no Warnings, while Reporting Services returns the
                    // warnings found in the definition.
                    answer = null;
                    break;
                default:
                    throw new NotSupportedException(name);
            }
            return new XElement(Ns + (name + "Response"), answer);
        }

        // URL access: ?{path}&{name}={value}...; names holding ':' are commands.
        static string Render(string url)
        {
            string[] fields = url.Substring(url.IndexOf('?') + 1).Split('&');
            string path = WebUtility.UrlDecode(fields[0]);
            XElement rdl = XElement.Parse(Item(path)[0]);
            XNamespace r = rdl.Name.Namespace;
            Dictionary<string, string> given = new Dictionary<string, string>();
            // Names holding ':' are dropped, so rs: and rc: commands such as rs:Format have no
            // effect here, unlike on the report server.
            foreach (string[] pair in fields.Skip(1).Select(f => f.Split('=')).Where(p => !p[0].Contains(':')))
            {
                given[WebUtility.UrlDecode(pair[0])] = pair.Length > 1 ? WebUtility.UrlDecode(pair[1]) : "";
            }
            StringBuilder html = new StringBuilder("<h3>" + WebUtility.HtmlEncode(path) + "</h3>");
            foreach (string name in given.Keys.Where(n => !rdl.Descendants(r + "ReportParameter").Any(p => (string)p.Attribute("Name") == n)))
            {
                throw new Exception("The report parameter '" + name + "' is not defined in the report.");
            }
            foreach (XElement p in rdl.Descendants(r + "ReportParameter"))
            {
                string name = (string)p.Attribute("Name"), value;
                if (!given.TryGetValue(name, out value) && (value = (string)p.Elements(r + "DefaultValue").Descendants(r + "Value").FirstOrDefault()) == null)
                {
                    throw new Exception("The '" + name + "' parameter is missing a value.");
                }
                html.Append("<p>" + WebUtility.HtmlEncode(name + " = " + value) + "</p>");
            }
            foreach (XElement d in rdl.Descendants(r + "DataSet"))
            {
                html.Append("<p>" + WebUtility.HtmlEncode("Dataset " + d.Attribute("Name").Value + " on data source " + d.Descendants(r + "DataSourceName").First().Value) + "</p>");
            }
            return html.ToString();
        }
    }
}
