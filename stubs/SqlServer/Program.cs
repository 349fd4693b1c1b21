// Stand-in for SQL Server, which can't be had here: it speaks just enough TDS 7.4 for
// System.Data.SqlClient under Mono and hands every statement to MariaDB, which does the work.
// Usage: SqlServer PORT "MARIADB CONNECTION STRING"; it listens on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MySqlConnector;

namespace SqlServer
{
  public class Program
  {
    public static void Main(string[] args)
    {
      TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
      listener.Start();
      Console.WriteLine("Listening on 127.0.0.1:" + args[0]);
      while (true)
      {
        TcpClient client = listener.AcceptTcpClient();
        Thread thread = new Thread(() => new Session(client, args[1]).Run());
        thread.IsBackground = true;
        thread.Start();
      }
    }
  }

  /// <summary>
  /// One client connection with its own MariaDB connection.
  /// </summary>
  public class Session
  {
    private const byte TokenDone = 0xFD;
    private const ushort DoneMore = 0x01;
    private const ushort DoneError = 0x02;
    private const ushort DoneCount = 0x10;
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    private TcpClient client;
    private NetworkStream stream;
    private MySqlConnection connection;

    public Session(TcpClient client, string mariaDbConnectionString)
    {
      this.client = client;
      this.stream = client.GetStream();
      this.connection = new MySqlConnection(mariaDbConnectionString);
    }

    public void Run()
    {
      try
      {
        using (client)
        using (connection)
        {
          byte type;
          byte[] message;
          while ((message = ReadMessage(out type)) != null)
          {
            if (type == 0x12) Send(PreLoginResponse());
            else if (type == 0x10) Send(LoginResponse());
            else if (type == 0x01) Send(Execute(ReadBatch(message), new Dictionary<string, string>()));
            else if (type == 0x03) Send(ExecuteRpc(message));
            else if (type == 0x06) Send(Done(0x20, 0));
          }
        }
      }
      catch (Exception exc)
      {
        Console.WriteLine(exc.Message);
      }
    }

    /// <summary>
    /// Reads the packets of one message up to the one marked end of message; null when the client
    /// has gone.
    /// </summary>
    private byte[] ReadMessage(out byte type)
    {
      MemoryStream message = new MemoryStream();
      byte[] header = new byte[8];
      type = 0;
      do
      {
        if (!ReadFully(header)) return null;
        type = header[0];
        byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
        if (!ReadFully(payload)) return null;
        message.Write(payload, 0, payload.Length);
      }
      while ((header[1] & 0x01) == 0);
      return message.ToArray();
    }

    private bool ReadFully(byte[] buffer)
    {
      for (int read = 0, n; read < buffer.Length; read += n)
      {
        n = stream.Read(buffer, read, buffer.Length - read);
        if (n == 0) return false;
      }
      return true;
    }

    /// <summary>
    /// Sends a tabular response in packets small enough for any packet size the client asks for.
    /// </summary>
    private void Send(byte[] response)
    {
      byte packetId = 1;
      int offset = 0;
      do
      {
        int length = Math.Min(4088, response.Length - offset);
        bool last = offset + length == response.Length;
        byte[] header = { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 };
        stream.Write(header, 0, 8);
        stream.Write(response, offset, length);
        offset += length;
      }
      while (offset < response.Length);
    }

    private static byte[] PreLoginResponse()
    {
      // Options VERSION, ENCRYPTION (not supported, so no TLS follows), INSTOPT, THREADID and
      // MARS, each as token, offset and length, then their data.
      byte[][] data = { new byte[] { 15, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
      MemoryStream response = new MemoryStream();
      int offset = data.Length * 5 + 1;
      for (int option = 0; option < data.Length; option++)
      {
        response.Write(new byte[] { (byte)option, (byte)(offset >> 8), (byte)offset, 0, (byte)data[option].Length }, 0, 5);
        offset += data[option].Length;
      }
      response.WriteByte(0xFF);
      foreach (byte[] value in data) response.Write(value, 0, value.Length);
      return response.ToArray();
    }

    private byte[] LoginResponse()
    {
      // The login message is never read, so the user, password and database the client sends are
      // ignored; SQL Server checks them and can refuse the login.
      connection.Open();
      MemoryStream body = new MemoryStream();
      BinaryWriter writer = new BinaryWriter(body);
      writer.Write((byte)1);
      writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
      WriteBVarChar(writer, "SqlServer stand-in");
      writer.Write(new byte[] { 15, 0, 0, 0 });
      MemoryStream response = new MemoryStream();
      // ENVCHANGE of the collation: the client writes its string parameters with it.
      response.Write(new byte[] { 0xE3, 8, 0, 7, 5 }, 0, 5);
      response.Write(Collation, 0, 5);
      response.WriteByte(0);
      response.WriteByte(0xAD);
      response.Write(BitConverter.GetBytes((ushort)body.Length), 0, 2);
      body.WriteTo(response);
      response.Write(Done(0, 0), 0, 13);
      return response.ToArray();
    }

    private static string ReadBatch(byte[] message)
    {
      int headersLength = BitConverter.ToInt32(message, 0);
      return Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength);
    }

    /// <summary>
    /// sp_executesql: the statement, the parameter list, then the parameter values by name.
    /// </summary>
    private byte[] ExecuteRpc(byte[] message)
    {
      BinaryReader reader = new BinaryReader(new MemoryStream(message));
      reader.ReadBytes(reader.ReadInt32() - 4);
      ushort nameLength = reader.ReadUInt16();
      reader.ReadBytes(nameLength == 0xFFFF ? 2 : nameLength * 2);
      reader.ReadUInt16();
      List<string> names = new List<string>();
      List<string> values = new List<string>();
      while (reader.BaseStream.Position < message.Length)
      {
        names.Add(Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2)));
        reader.ReadByte();
        byte type = reader.ReadByte();
        // Only parameters of type 0xE7 are accepted and any other returns an error, whereas SQL
        // Server takes parameters of every type.
        if (type != 0xE7) return Error("Parameter type 0x" + type.ToString("X2") + " is not supported");
        ushort maxLength = reader.ReadUInt16();
        reader.ReadBytes(5);
        values.Add(maxLength == 0xFFFF ? ReadPlp(reader) : ReadShortValue(reader));
      }
      Dictionary<string, string> parameters = new Dictionary<string, string>();
      for (int i = 2; i < names.Count; i++) parameters[names[i]] = values[i];
      return Execute(values[0], parameters);
    }

    private static string ReadShortValue(BinaryReader reader)
    {
      ushort length = reader.ReadUInt16();
      return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
    }

    private static string ReadPlp(BinaryReader reader)
    {
      if (reader.ReadUInt64() == ulong.MaxValue) return null;
      MemoryStream value = new MemoryStream();
      for (int chunk; (chunk = reader.ReadInt32()) != 0; ) value.Write(reader.ReadBytes(chunk), 0, chunk);
      return Encoding.Unicode.GetString(value.ToArray());
    }

    /// <summary>
    /// Runs the statement on MariaDB and returns each result set as COLMETADATA, ROW tokens and
    /// DONE, or MariaDB's error as an ERROR token.
    /// </summary>
    private byte[] Execute(string sql, Dictionary<string, string> parameters)
    {
      // The one translation: "exec Name @a, @b" becomes "CALL Name(@a, @b)".
      Match exec = Regex.Match(sql, @"^\s*exec(?:ute)?\s+(\w+)\s*(.*?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
      // No other statement is translated, so T-SQL that MariaDB does not understand fails here
      // even though SQL Server would run it.
      if (exec.Success) sql = "CALL " + exec.Groups[1].Value + "(" + exec.Groups[2].Value + ")";
      MemoryStream response = new MemoryStream();
      try
      {
        MySqlCommand command = new MySqlCommand(sql, connection);
        foreach (KeyValuePair<string, string> parameter in parameters) command.Parameters.AddWithValue(parameter.Key, parameter.Value);
        using (MySqlDataReader reader = command.ExecuteReader())
        {
          do
          {
            if (reader.FieldCount == 0) continue;
            WriteColumns(response, reader);
            long rows = 0;
            for (; reader.Read(); rows++) WriteRow(response, reader);
            response.Write(Done(DoneMore | DoneCount, rows), 0, 13);
          }
          while (reader.NextResult());
          response.Write(Done(DoneCount, Math.Max(reader.RecordsAffected, 0)), 0, 13);
        }
      }
      catch (MySqlException exc)
      {
        return Error(exc.Message);
      }
      return response.ToArray();
    }

    private static void WriteColumns(MemoryStream response, MySqlDataReader reader)
    {
      BinaryWriter writer = new BinaryWriter(response);
      // Every column is described as nullable NVARCHAR(MAX) and each value is sent as its
      // invariant-culture text, so readers get strings where SQL Server would send the column's
      // own type.
      writer.Write((byte)0x81);
      writer.Write((ushort)reader.FieldCount);
      for (int i = 0; i < reader.FieldCount; i++)
      {
        // User type, nullable flag, then NVARCHAR(MAX).
        writer.Write(0);
        writer.Write((ushort)0x0001);
        writer.Write((byte)0xE7);
        writer.Write((ushort)0xFFFF);
        writer.Write(Collation);
        WriteBVarChar(writer, reader.GetName(i));
      }
    }

    private static void WriteRow(MemoryStream response, MySqlDataReader reader)
    {
      BinaryWriter writer = new BinaryWriter(response);
      writer.Write((byte)0xD1);
      for (int i = 0; i < reader.FieldCount; i++)
      {
        if (reader.IsDBNull(i))
        {
          writer.Write(ulong.MaxValue);
          continue;
        }
        byte[] value = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
        writer.Write((ulong)value.Length);
        if (value.Length > 0)
        {
          writer.Write(value.Length);
          writer.Write(value);
        }
        writer.Write(0);
      }
    }

    private static byte[] Error(string message)
    {
      MemoryStream body = new MemoryStream();
      BinaryWriter writer = new BinaryWriter(body);
      // Number, state and class are the same for every error whatever MariaDB reported, while SQL
      // Server sends each error's own.
      writer.Write(50000);
      writer.Write((byte)1);
      writer.Write((byte)16);
      writer.Write((ushort)message.Length);
      writer.Write(Encoding.Unicode.GetBytes(message));
      WriteBVarChar(writer, "SqlServer stand-in");
      WriteBVarChar(writer, "");
      writer.Write(1);
      MemoryStream response = new MemoryStream();
      response.WriteByte(0xAA);
      response.Write(BitConverter.GetBytes((ushort)body.Length), 0, 2);
      body.WriteTo(response);
      response.Write(Done(DoneError, 0), 0, 13);
      return response.ToArray();
    }

    private static byte[] Done(ushort status, long rows)
    {
      byte[] done = new byte[13];
      done[0] = TokenDone;
      BitConverter.GetBytes(status).CopyTo(done, 1);
      BitConverter.GetBytes(rows).CopyTo(done, 5);
      return done;
    }

    private static void WriteBVarChar(BinaryWriter writer, string value)
    {
      writer.Write((byte)value.Length);
      writer.Write(Encoding.Unicode.GetBytes(value));
    }
  }
}
