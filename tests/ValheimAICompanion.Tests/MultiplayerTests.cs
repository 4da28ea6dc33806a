// J37: a server and a client started from the example as two processes on 127.0.0.1, played by typed lines.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

public sealed class MultiplayerTests : IDisposable
{
    // One example process: lines go to its stdin, what it prints is collected.
    sealed class Peer
    {
        readonly Process p;
        readonly List<string> lines = new List<string>();
        public Peer(string mode, int port)
        {
            string dll = typeof(Example).Assembly.Location, dir = Path.Combine(Path.GetTempPath(), "j37-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            foreach (string a in new[] { "exec", "--runtimeconfig", Path.ChangeExtension(typeof(MultiplayerTests).Assembly.Location, ".runtimeconfig.json"), dll, mode, port.ToString() }) info.ArgumentList.Add(a);
            p = Process.Start(info);
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            p.BeginOutputReadLine();
        }
        public void Do(params string[] typed) { foreach (string l in typed) p.StandardInput.WriteLine(l); p.StandardInput.Flush(); }
        public int Count(string text) { lock (lines) return lines.FindAll(l => l.Contains(text)).Count; }
        public bool Saw(string text, int times = 1, float seconds = 20f)
        {
            for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(100)) if (Count(text) >= times) return true;
            return false;
        }
        public string All() { lock (lines) return string.Join("\n", lines); }
        public void Kill() { try { if (!p.HasExited) p.Kill(true); } catch (Exception) { } }
    }

    readonly List<Peer> peers = new List<Peer>();
    static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }
    Peer Start(string mode, int port) { var peer = new Peer(mode, port); peers.Add(peer); return peer; }
    (Peer server, Peer client) Pair()
    {
        int port = FreePort();
        Peer server = Start("--server", port);
        Assert.True(server.Saw("[Net] Server listening"), server.All());
        Peer client = Start("--client", port);
        Assert.True(client.Saw("[Net] Joined server"), client.All());
        return (server, client);
    }
    public void Dispose() { foreach (Peer p in peers) p.Kill(); }

    [Fact]
    public void J37_ClientDogCallAsksTheServer()
    {
        var (server, client) = Pair();
        client.Do("console companion dog");
        Assert.True(client.Saw("Хати теперь рядом с тобой."), client.All());
        server.Do("wait 1", "aim AIFriend_Hati", "aim Nothing");
        Assert.True(server.Saw("No Nothing is loaded."), server.All());
        Assert.Equal(0, server.Count("No AIFriend_Hati is loaded."));
        client.Do("console companion dog");
        Assert.True(client.Saw("Хати уже существует. Зову его к тебе."), client.All());
        Assert.Equal(1, client.Count("Хати теперь рядом с тобой."));
    }

    [Fact]
    public void J37_NoServerAnswerSpawnsNoWolf()
    {
        Peer client = Start("--client", FreePort());
        Assert.True(client.Saw("[Net] No server on port"), client.All());
        client.Do("console companion dog");
        Assert.True(client.Saw("Сервер не подтвердил поиск Хати", 1, 25f), client.All());
        Assert.Equal(0, client.Count("Хати теперь рядом с тобой."));
    }
}
