using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[Collection("program")]
public class SenderTests
{
    /// <summary>
    /// Waits for the stand-in site to hold exactly these comments in the pool.
    /// </summary>
    static void AssertSiteHolds(string pool, params string[] expected)
    {
        // Tries up to 100 times with 50 ms pauses, about 5 seconds in all, because the program
        // replies before its sender thread has forwarded anything. The final Assert.Equal reports
        // the last snapshot.
        string[] held = new string[0];
        for (int i = 0; i < 100; i++)
        {
            lock (StubSite.comments)
            {
                List<string> stored;
                held = StubSite.comments.TryGetValue(pool, out stored) ? stored.ToArray() : new string[0];
            }
            if (held.SequenceEqual(expected))
                return;
            Thread.Sleep(50);
        }
        Assert.Equal(expected, held);
    }

    [Fact]
    public void PostsArriveInOrderAndDeleteRemovesThem()
    {
        // The characters &, = and + check the url-encoding of the form. The "%20" in the path has
        // to reach the site as the space in "post pool".
        string first = Player.Comment("弹幕 a&b=c+d");
        string second = Player.Comment("second");
        using (Player player = new Player("post%20pool"))
        {
            player.Send("post", first);
            Assert.Equal("200", player.Reply().status);
            player.Send("post", second);
            Assert.Equal("200", player.Reply().status);
            AssertSiteHolds("post pool", first, second);
            player.Send("delete", first);
            Assert.Equal("200", player.Reply().status);
            AssertSiteHolds("post pool", second);
        }
    }

    [Fact]
    public void ARefusedRequestDoesNotStopTheSender()
    {
        using (Player player = new Player("refused"))
        {
            player.Send("delete", Player.Comment("never posted"));
            player.Send("post", Player.Comment("after"));
            Assert.Equal("200", player.Reply().status);
            Assert.Equal("200", player.Reply().status);
            AssertSiteHolds("refused", Player.Comment("after"));
        }
    }

    [Fact]
    public void AWrongPasswordStopsTheProgram()
    {
        // Runs in its own folder and process, with copies of the executable, FSharp.Core and the
        // config, so the failed login cannot affect the shared program.
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string bin = AppDomain.CurrentDomain.BaseDirectory;
        File.Copy(Path.Combine(bin, "DMF_Local.exe"), Path.Combine(dir, "DMF_Local.exe"));
        File.Copy(Path.Combine(bin, "FSharp.Core.dll"), Path.Combine(dir, "FSharp.Core.dll"));
        File.WriteAllText(Path.Combine(dir, "DMF_Local.exe.config"), File.ReadAllText(Path.Combine(bin, "Tests.dll.config")).Replace("\"Password\" value=\"", "\"Password\" value=\"wrong"));
        ProcessStartInfo start = new ProcessStartInfo("mono", "DMF_Local.exe") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process program = Process.Start(start))
        {
            // Reading the output to the end first keeps a full output pipe from blocking the
            // child. ReadToEnd returns once the child closes its output.
            string output = program.StandardOutput.ReadToEnd();
            Assert.True(program.WaitForExit(30000));
            Assert.Contains("本地登录失败", output);
            // A failed login has to end the process with a nonzero exit code.
            Assert.NotEqual(0, program.ExitCode);
        }
        Directory.Delete(dir, true);
    }
}
