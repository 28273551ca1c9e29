using System;
using System.Configuration;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// Starts the stand-in site and the program once, as the README does, for every test.
/// </summary>
public sealed class ProgramFixture
{
    public ProgramFixture()
    {
        string[] account = { ConfigurationManager.AppSettings["Username"], ConfigurationManager.AppSettings["Password"] };
        new Thread(() => StubSite.Main(account)) { IsBackground = true }.Start();
        WaitFor(80);
        new Thread(() => Program.Main(new string[0])) { IsBackground = true }.Start();
        WaitFor(443);
        WaitFor(843);
    }

    static void WaitFor(int port)
    {
        // Tolerates 100 refused connections with 100 ms pauses, about 10 seconds in all. On the
        // next failure the filter no longer matches, and the SocketException fails the fixture.
        for (int i = 0; ; i++)
        {
            try
            {
                // The connection only checks that the port listens and is closed right away.
                new TcpClient("127.0.0.1", port).Close();
                return;
            }
            catch (SocketException) when (i < 100)
            {
                Thread.Sleep(100);
            }
        }
    }
}

[CollectionDefinition("program")]
public sealed class ProgramCollection : ICollectionFixture<ProgramFixture>
{
}

/// <summary>
/// A WebSocket client as the player is: masked frames out, the program's own parser for replies.
/// </summary>
public sealed class Player : IDisposable
{
    public readonly TcpClient Client = new TcpClient();
    public readonly NetworkStream Stream;
    public readonly string Handshake;

    /// <summary>
    /// The pool becomes the request path, for example "GET /4711".
    /// </summary>
    public Player(string pool = "4711", string key = "dGhlIHNhbXBsZSBub25jZQ==")
    {
        Client.Connect("127.0.0.1", 443);
        // With a 5-second read timeout, a missing reply fails the test with an IOException and
        // does not hang.
        Client.ReceiveTimeout = 5000;
        Stream = Client.GetStream();
        Write(Encoding.ASCII.GetBytes("GET /" + pool + " HTTP/1.1\r\nHost: 127.0.0.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: " + key + "\r\nSec-WebSocket-Version: 13\r\n\r\n"));
        // Holds the status line and headers, up to and including the empty line.
        Handshake = Program.ReadUntil(Stream, "\r\n\r\n");
    }

    /// <summary>
    /// A comment's JSON, as the player sends it in a command.
    /// </summary>
    public static string Comment(string text)
    {
        return new JsonTypes.LunaComment("0", 16777215, text, 25, "u1", "1", 1.5, 1700000000).ToString();
    }

    public void Write(byte[] bytes)
    {
        Stream.Write(bytes, 0, bytes.Length);
    }

    public void Send(Common.WebSocketOpcode opcode, byte[] payload, bool fin = true)
    {
        MemoryStream ms = new MemoryStream();
        ms.WriteByte((byte)((fin ? 0x80 : 0) | (int)opcode));
        // Client frames always set the mask bit and use the same three length forms as ToBytes.
        // The 8-byte form fills its top four bytes with zeros, because the length is an int.
        if (payload.Length < 126)
            ms.WriteByte((byte)(0x80 | payload.Length));
        else if (payload.Length <= 0xFFFF)
            ms.Write(new byte[] { 0x80 | 126, (byte)(payload.Length >> 8), (byte)payload.Length }, 0, 3);
        else
            ms.Write(new byte[] { 0x80 | 127, 0, 0, 0, 0, (byte)(payload.Length >> 24), (byte)(payload.Length >> 16), (byte)(payload.Length >> 8), (byte)payload.Length }, 0, 9);
        // Any key works because the server undoes it by XOR. A fixed key keeps the bytes on the
        // wire the same between runs.
        byte[] mask = { 0x37, 0xfa, 0x21, 0x3d };
        ms.Write(mask, 0, 4);
        for (int i = 0; i < payload.Length; i++)
            ms.WriteByte((byte)(payload[i] ^ mask[i % 4]));
        Write(ms.ToArray());
    }

    public void Send(string action, string command, bool fin = true)
    {
        Send(Common.WebSocketOpcode.TEXT_FRAME, Encoding.UTF8.GetBytes(new JsonTypes.LunaCommand(action, command).ToString()), fin);
    }

    public WebSocketFrame.Frame Receive()
    {
        WebSocketFrame.Frame f = new WebSocketFrame.Frame();
        f.fromStream(Stream);
        return f;
    }

    public JsonTypes.LunaReply Reply()
    {
        WebSocketFrame.Frame f = Receive();
        Assert.Equal(Common.WebSocketOpcode.TEXT_FRAME, f.Opcode);
        // Fails the test unless the reply is a text frame, then parses its UTF-8 payload as a
        // reply.
        return JsonTypes.LunaReply.FromJsonStr(Encoding.UTF8.GetString(f.BinaryPayload));
    }

    /// <summary>
    /// True when the program closed the connection without sending anything more.
    /// </summary>
    public bool Closed()
    {
        try
        {
            // A read of 0 bytes means an orderly close. A reset also counts as closed. Any byte
            // that arrives gives false, and a timeout's IOException is not caught.
            return Stream.Read(new byte[1], 0, 1) == 0;
        }
        catch (IOException ex) when ((ex.InnerException as SocketException)?.SocketErrorCode == SocketError.ConnectionReset)
        {
            return true;
        }
    }

    public void Dispose()
    {
        Client.Close();
    }
}
