using System;
using System.Net.Sockets;
using System.Text;
using Xunit;

[Collection("program")]
public class ConnectionTests
{
    [Fact]
    public void HandshakeAnswersTheKeyAndListGetsTheFixedCount()
    {
        using (Player player = new Player())
        {
            Assert.StartsWith("HTTP/1.1 101 Switching Protocols\r\n", player.Handshake);
            // The Accept value is the base64 SHA-1 of the key joined to the RFC 6455 GUID,
            // computed for Player's default key.
            Assert.Contains("\r\nSec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=\r\n", player.Handshake);
            player.Send("list", "");
            Assert.Equal(new JsonTypes.LunaReply("600", "32767"), player.Reply());
        }
    }

    [Fact]
    public void AuthGetsTheSameChallengeOnEveryConnection()
    {
        // A second connection with a different pool and key still gets an equal reply. That shows
        // the challenge is not per connection, and "AUTH" and "auth" are treated alike.
        using (Player first = new Player())
        using (Player second = new Player("other", "AQIDBAUGBwgJCgsMDQ4PEC=="))
        {
            first.Send("AUTH", "");
            second.Send("auth", "");
            JsonTypes.LunaReply reply = first.Reply();
            Assert.Equal("202", reply.status);
            Assert.Equal(32, reply.msg.Length);
            Assert.Equal(reply, second.Reply());
        }
    }

    [Fact]
    public void ReportLockAndBinaryAreAnsweredOk()
    {
        using (Player player = new Player())
        {
            player.Send("report", Player.Comment("弹幕"));
            Assert.Equal(new JsonTypes.LunaReply("200", "ok"), player.Reply());
            player.Send("lock", Player.Comment("弹幕"));
            Assert.Equal(new JsonTypes.LunaReply("200", "ok"), player.Reply());
            // Even a binary frame, whose payload is not a command, gets the plain ok reply.
            player.Send(Common.WebSocketOpcode.BINARY_FRAME, new byte[] { 1, 2 });
            Assert.Equal(new JsonTypes.LunaReply("200", "ok"), player.Reply());
        }
    }

    [Theory]
    [InlineData("{\"action\":\"dance\",\"command\":\"{}\"}")]
    [InlineData("not json")]
    public void BadCommandEndsOnlyThatConnection(string message)
    {
        using (Player player = new Player())
        {
            player.Send(Common.WebSocketOpcode.TEXT_FRAME, Encoding.UTF8.GetBytes(message));
            // An unknown action and text that is not JSON both make the program close the
            // connection. The second block shows that it still accepts new connections afterwards.
            Assert.True(player.Closed());
        }
        using (Player next = new Player())
        {
            next.Send("list", "");
            Assert.Equal("600", next.Reply().status);
        }
    }

    [Fact]
    public void PolicyRequestGetsThePolicyForPort443()
    {
        using (TcpClient client = new TcpClient("127.0.0.1", 843))
        {
            client.ReceiveTimeout = 5000;
            NetworkStream stream = client.GetStream();
            // The request ends with a NUL byte, and the policy answer is read up to its own
            // terminating NUL.
            byte[] request = Encoding.ASCII.GetBytes("<policy-file-request/>\0");
            stream.Write(request, 0, request.Length);
            string policy = Program.ReadUntil(stream, "\0");
            Assert.Contains("<allow-access-from domain=\"*\" to-ports=\"443\" />", policy);
            Assert.EndsWith("</cross-domain-policy>\0", policy);
        }
    }
}
