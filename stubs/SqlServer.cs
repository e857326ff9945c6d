// Stand-in for SQL Server: speaks just enough TDS for System.Data.SqlClient to log in and run
// parameterised commands (sp_executesql RPCs), handing each statement unchanged, with its
// parameter values, to SQLite in the file db, and answering the number of rows changed, or
// SQLite's error as SQL Server's error.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

public class SqlServer
{
  readonly TcpListener listener;
  readonly string db;

  public SqlServer(int port, string db)
  {
    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    this.db = db;
    using (SqliteConnection sqlite = Open())
    {
      SqliteCommand create = sqlite.CreateCommand();
      create.CommandText = new StreamReader(typeof(SqlServer).Assembly.GetManifestResourceStream("InfoSisse.sql")).ReadToEnd();
      try
      {
        create.ExecuteNonQuery();
      }
      catch (SqliteException)
      {
        // the table is there already
      }
    }
    listener = new TcpListener(IPAddress.Loopback, port);
    listener.Start();
    new Thread(() => { while (true) { TcpClient client = listener.AcceptTcpClient(); new Thread(() => Serve(client)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
  }

  SqliteConnection Open()
  {
    SqliteConnection sqlite = new SqliteConnection("Data Source=" + db);
    sqlite.Open();
    sqlite.CreateFunction("GETDATE", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
    return sqlite;
  }

  void Serve(TcpClient client)
  {
    using (client)
    using (SqliteConnection sqlite = Open())
      try
      {
        Stream s = client.GetStream();
        while (true)
        {
          byte[] h = new byte[8];
          MemoryStream message = new MemoryStream();
          do
          {
            s.ReadExactly(h);
            byte[] data = new byte[(h[2] << 8 | h[3]) - 8];
            s.ReadExactly(data);
            message.Write(data);
          }
          while ((h[1] & 1) == 0);
          if (h[0] == 0x12) // PRELOGIN: version, encryption not supported
            Send(s, "00000B000601001100 01FF0F0007D0000002");
          else if (h[0] == 0x10) // LOGIN7: LOGINACK, collation, DONE
            Send(s, "AD0C000174000004015400 0F0007D0 E3080007050904D0003400 FD00000000 0000000000000000");
          else if (h[0] == 0x03)
            try
            {
              Send(s, "FD10000000" + Convert.ToHexString(BitConverter.GetBytes((long) Run(sqlite, message.ToArray()))));
            }
            catch (SqliteException e) // ERROR token (severity 16), DONE with its error bit; the connection stays
            {
              byte[] text = Encoding.Unicode.GetBytes(e.Message);
              Send(s, "AA" + Convert.ToHexString(BitConverter.GetBytes((ushort) (14 + text.Length))) + Convert.ToHexString(BitConverter.GetBytes(e.SqliteErrorCode)) + "0110" + Convert.ToHexString(BitConverter.GetBytes((ushort) e.Message.Length)) + Convert.ToHexString(text) + "000000000000 FD02000000 0000000000000000");
            }
        }
      }
      catch (Exception)
      {
        // the client went away: the connection ends
      }
  }

  static void Send(Stream s, string hex)
  {
    byte[] body = Convert.FromHexString(hex.Replace(" ", ""));
    s.Write(new byte[] { 4, 1, (byte) ((body.Length + 8) >> 8), (byte) (body.Length + 8), 0, 0, 1, 0 });
    s.Write(body);
  }

  // An sp_executesql RPC: the statement, its declarations, then the parameters.
  static int Run(SqliteConnection sqlite, byte[] rpc)
  {
    BinaryReader r = new BinaryReader(new MemoryStream(rpc));
    r.BaseStream.Position = r.ReadInt32() + 6; // ALL_HEADERS, FFFF 0A00 (sp_executesql), flags
    SqliteCommand command = sqlite.CreateCommand();
    for (int i = 0; r.BaseStream.Position < rpc.Length; i++)
    {
      string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
      r.ReadByte();
      byte type = r.ReadByte();
      object value;
      if (type == 0x26) // INTN
      {
        r.ReadByte();
        byte[] n = r.ReadBytes(r.ReadByte());
        value = n.Length == 0 ? null : BitConverter.ToInt64(n.Concat(new byte[8 - n.Length]).ToArray());
      }
      else if (type == 0x23) // TEXT
      {
        r.ReadBytes(9);
        int length = r.ReadInt32();
        value = length < 0 ? null : Encoding.GetEncoding(1252).GetString(r.ReadBytes(length));
      }
      else // NVARCHAR (E7) or BIGVARCHAR (A7)
      {
        int max = r.ReadUInt16();
        r.ReadBytes(5);
        int length = max == 0xFFFF ? -1 : r.ReadUInt16();
        byte[] b = length == -1 ? Plp(r) : length == 0xFFFF ? null : r.ReadBytes(length);
        value = b == null ? null : (type == 0xE7 ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(b);
      }
      if (i == 0)
        command.CommandText = (string) value;
      else if (i > 1)
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    }
    return command.ExecuteNonQuery();
  }

  // A value sent in parts: total length, then chunks of length and bytes, ended by length 0.
  static byte[] Plp(BinaryReader r)
  {
    MemoryStream value = new MemoryStream();
    if (r.ReadInt64() == -1) // NULL
      return null;
    for (int n; (n = r.ReadInt32()) > 0;)
      value.Write(r.ReadBytes(n));
    return value.ToArray();
  }
}
