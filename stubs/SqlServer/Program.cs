// Stand-in for SQL Server: a TDS 7.4 listener on 127.0.0.1 that keeps its tables in memory and runs only the
// statement forms that Base/SysConfig/menuIcon.aspx sends, one packet each. Arguments: schema file, port.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

// Keeps the schema file's tables in memory as string rows and serves each connection on its own
// thread. Each packet other than a login is read as an sp_executesql call, and Exec matches it
// against a few regex statement forms under one lock.
var tables = new Dictionary<string, (List<string> Columns, List<string[]> Rows)>();
Exec(File.ReadAllText(args[0]), null);
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
listener.Start();
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Serve(client.GetStream())).Start();
}

void Serve(NetworkStream stream)
{
    try
    {
        while (true)
        {
            var header = new byte[8];
            stream.ReadExactly(header);
            var body = new byte[header[2] * 256 + header[3] - 8];
            stream.ReadExactly(body);
            var reply = new MemoryStream();
            if (header[0] == 0x12)
            {
                // PRELOGIN: VERSION, and ENCRYPTION not supported
                reply.Write([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2]);
            }
            else if (header[0] == 0x10)
            {
                // LOGIN7: ENVCHANGE of the collation, LOGINACK for TDS 7.4, DONE
                reply.Write([0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0, 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 0, 0, 0, 0, 0xFD, .. new byte[12]]);
            }
            else
            {
                Run(body, reply);
            }
            stream.Write([4, 1, (byte)((reply.Length + 8) >> 8), (byte)(reply.Length + 8), 0, 0, 1, 0, .. reply.ToArray()]);
        }
    }
    catch (Exception)
    {
        stream.Close();
    }
}

// RPC of sp_executesql: the statement, its declarations, then the NVARCHAR parameters
void Run(byte[] rpc, MemoryStream reply)
{
    string sql = null;
    var parameters = new Dictionary<string, string>();
    for (int i = BitConverter.ToInt32(rpc) + 6; i < rpc.Length; )
    {
        int nameLength = rpc[i] * 2, length = BitConverter.ToUInt16(rpc, i + nameLength + 10);
        string value = Encoding.Unicode.GetString(rpc, i + nameLength + 12, length);
        sql ??= value;
        parameters[Encoding.Unicode.GetString(rpc, i + 1, nameLength)] = value;
        i += nameLength + 12 + length;
    }
    lock (tables)
    {
        var (columns, rows) = Exec(sql, parameters);
        if (columns != null)
        {
            reply.Write([0x81, (byte)columns.Count, 0]);
            foreach (var column in columns)
            {
                reply.Write([0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34, (byte)column.Length, .. Encoding.Unicode.GetBytes(column)]);
            }
            foreach (var row in rows)
            {
                reply.WriteByte(0xD1);
                foreach (var value in row)
                {
                    reply.Write([.. BitConverter.GetBytes((short)(value.Length * 2)), .. Encoding.Unicode.GetBytes(value)]);
                }
            }
        }
        reply.Write([0xFD, 0x10, 0, 0, 0, .. BitConverter.GetBytes((long)rows.Count)]);
    }
}

List<string[]> Find(string table, string column, string value)
{
    var (columns, rows) = tables[table];
    return rows.FindAll(row => row[columns.IndexOf(column)] == value);
}

(List<string> Columns, List<string[]> Rows) Exec(string sql, Dictionary<string, string> parameters)
{
    sql = Regex.Replace(sql, @"\s+", " ").Trim();
    Match m;
    if ((m = Regex.Match(sql, @"^create table (\w+) \((.+)\)$")).Success)
    {
        // Column types are dropped and values are stored as strings, so every column is sent back
        // with one fixed type, unlike SQL Server, which keeps the declared types.
        tables[m.Groups[1].Value] = (m.Groups[2].Value.Split(',').Select(c => c.Trim().Split(' ')[0]).ToList(), []);
        return (null, []);
    }
    if ((m = Regex.Match(sql, @"^if exists \(select 1 from (\w+) where (\w+)=(@\w+)\) begin (.+?) end else begin (.+) end$")).Success)
    {
        bool exists = Find(m.Groups[1].Value, m.Groups[2].Value, parameters[m.Groups[3].Value]).Count > 0;
        return Exec(m.Groups[exists ? 4 : 5].Value, parameters);
    }
    if ((m = Regex.Match(sql, @"^select \* from (\w+) where (\w+)=(@\w+)$")).Success)
    {
        return (tables[m.Groups[1].Value].Columns, Find(m.Groups[1].Value, m.Groups[2].Value, parameters[m.Groups[3].Value]));
    }
    if ((m = Regex.Match(sql, @"^update (\w+) set (\w+)=(@\w+) where (\w+)=(@\w+)$")).Success)
    {
        var rows = Find(m.Groups[1].Value, m.Groups[4].Value, parameters[m.Groups[5].Value]);
        int column = tables[m.Groups[1].Value].Columns.IndexOf(m.Groups[2].Value);
        rows.ForEach(row => row[column] = parameters[m.Groups[3].Value]);
        return (null, rows);
    }
    if ((m = Regex.Match(sql, @"^insert into (\w+) \((.+)\) values \((.+)\)$")).Success)
    {
        var names = m.Groups[2].Value.Split(',');
        var values = m.Groups[3].Value.Split(',');
        var (columns, rows) = tables[m.Groups[1].Value];
        rows.Add(columns.Select(c => parameters[values[Array.IndexOf(names, c)]]).ToArray());
        return (null, [rows[^1]]);
    }
    // Any other statement throws, which closes the connection; SQL Server would send an error
    // token instead.
    throw new NotSupportedException(sql);
}
