/*
 * Tests the framing layer: fragmented messages around a ping, the close handshake, reading
 * commands that need the 16-bit and 64-bit length forms, the closing of a connection on an
 * undefined opcode or a cut-off frame, and the header bytes ToBytes writes for each length form.
 * The live tests go through Player against the shared running program.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

[Collection("program")]
public class FrameTests
{
    static readonly JsonTypes.LunaReply Ok = new JsonTypes.LunaReply("200", "ok");

    [Fact]
    public void FragmentsAreAnsweredAsOneMessageAcrossAPing()
    {
        byte[] list = Encoding.UTF8.GetBytes(new JsonTypes.LunaCommand("list", "").ToString());
        using (Player player = new Player())
        {
            // The 5 bytes are not valid JSON on their own. Each non-final fragment is answered
            // with ok, and the list reply comes only when the final continuation completes the
            // message.
            player.Send(Common.WebSocketOpcode.TEXT_FRAME, list.Take(5).ToArray(), false);
            Assert.Equal(Ok, player.Reply());
            // A control frame between fragments is answered with a pong, and the fragments
            // buffered so far are kept.
            player.Send(Common.WebSocketOpcode.PING, new byte[0]);
            Assert.Equal(Common.WebSocketOpcode.PONG, player.Receive().Opcode);
            player.Send(Common.WebSocketOpcode.CONTINUATION, list.Skip(5).Take(5).ToArray(), false);
            Assert.Equal(Ok, player.Reply());
            player.Send(Common.WebSocketOpcode.CONTINUATION, list.Skip(10).ToArray());
            Assert.Equal(new JsonTypes.LunaReply("600", "32767"), player.Reply());
        }
    }

    [Fact]
    public void CloseIsAnsweredWithCloseAndEndsTheConnection()
    {
        using (Player player = new Player())
        {
            player.Send(Common.WebSocketOpcode.CONNECTION_CLOSE, new byte[0]);
            WebSocketFrame.Frame close = player.Receive();
            // The program's close frame must parse completely before the connection ends.
            Assert.Equal(WebSocketFrame.ParserState.Tags.PARSE_MESSAGE_DONE, close.State().Tag);
            Assert.Equal(Common.WebSocketOpcode.CONNECTION_CLOSE, close.Opcode);
            Assert.True(player.Closed());
        }
    }

    [Theory]
    [InlineData(300)]
    [InlineData(70000)]
    public void LongCommandsAreReadInTheirLengthForm(int length)
    {
        // '长' is 3 bytes in UTF-8, so the command takes more than 125 bytes for 300 and more than
        // 65535 bytes for 70000. That forces the 16-bit form and the 64-bit form respectively.
        string comment = Player.Comment(new string('长', length / 3));
        using (Player player = new Player())
        {
            player.Send("report", comment);
            Assert.Equal(Ok, player.Reply());
        }
    }

    [Fact]
    public void UndefinedOpcodeOrAnUnfinishedFrameEndsTheConnection()
    {
        using (Player player = new Player())
        {
            player.Send((Common.WebSocketOpcode)3, new byte[] { 1 });
            Assert.True(player.Closed());
        }
        using (Player player = new Player())
        {
            // 0x81 0x85 announces a final masked text frame of 5 bytes, but only 2 of the 4
            // mask-key bytes follow. Shutting down the send side then ends the stream in the
            // middle of the frame.
            player.Write(new byte[] { 0x81, 0x85, 1, 2 });
            player.Client.Client.Shutdown(System.Net.Sockets.SocketShutdown.Send);
            Assert.True(player.Closed());
        }
    }

    [Theory]
    [InlineData(100, new byte[] { 0x81, 100 })]
    [InlineData(300, new byte[] { 0x81, 126, 1, 44 })]
    [InlineData(70000, new byte[] { 0x81, 127, 0, 0, 0, 0, 0, 1, 17, 112 })]
    public void RepliesAreWrittenInTheShortestLengthForm(int length, byte[] header)
    {
        WebSocketFrame.Frame frame = new WebSocketFrame.Frame();
        frame.Opcode = Common.WebSocketOpcode.TEXT_FRAME;
        frame.BinaryPayload = new byte[length];
        byte[] bytes = frame.ToBytes();
        Assert.Equal(header, bytes.Take(header.Length).ToArray());
        Assert.Equal(header.Length + length, bytes.Length);
    }
}
