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
        /// <summary>
        /// The example process. Its stdin takes the typed lines and its stdout is read line by line
        /// into lines.
        /// </summary>
        readonly Process p;
        /// <summary>
        /// OutputDataReceived runs on other threads while the test thread reads, so every access to
        /// lines locks it.
        /// </summary>
        readonly List<string> lines = new List<string>();
        public Peer(string mode, int port, string[] extra)
        {
            // Each peer starts in a new empty temp directory named with a GUID, so the two
            // processes never share a working directory.
            string dll = typeof(Example).Assembly.Location, dir = Path.Combine(Path.GetTempPath(), "j37-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            // Runs the example assembly through "dotnet exec" with the test assembly's
            // runtimeconfig. The arguments are mode, port, then any extras.
            foreach (string a in new[] { "exec", "--runtimeconfig", Path.ChangeExtension(typeof(MultiplayerTests).Assembly.Location, ".runtimeconfig.json"), dll, mode, port.ToString() }) info.ArgumentList.Add(a);
            foreach (string a in extra) info.ArgumentList.Add(a);
            p = Process.Start(info);
            // The handler is attached before BeginOutputReadLine so no line is missed; a null Data
            // marks the end of the stream and is skipped.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            p.BeginOutputReadLine();
        }
        /// <summary>
        /// Flush pushes the lines to the child at once instead of leaving them in the writer's
        /// buffer.
        /// </summary>
        public void Do(params string[] typed) { foreach (string l in typed) p.StandardInput.WriteLine(l); p.StandardInput.Flush(); }
        /// <summary>
        /// Counts lines containing the text anywhere, so one longer line that includes it also
        /// counts.
        /// </summary>
        public int Count(string text) { lock (lines) return lines.FindAll(l => l.Contains(text)).Count; }
        public bool Saw(string text, int times = 1, float seconds = 20f)
        {
            // Polls every 100 ms until at least `times` matching lines exist or the time runs out.
            // It returns false instead of throwing, so callers can pass All() as the assert
            // message.
            for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(100)) if (Count(text) >= times) return true;
            return false;
        }
        public string All() { lock (lines) return string.Join("\n", lines); }
        /// <summary>
        /// Kill(true) ends the whole process tree. Any exception, such as the process exiting
        /// between the check and the kill, is ignored.
        /// </summary>
        public void Kill() { try { if (!p.HasExited) p.Kill(true); } catch (Exception) { } }
    }

    /// <summary>
    /// Every started peer is kept here so Dispose can kill it even when an assertion failed partway
    /// through a test.
    /// </summary>
    readonly List<Peer> peers = new List<Peer>();
    /// <summary>
    /// Binding to port 0 makes the system choose a free port, which is read back and released for
    /// the peers to use.
    /// </summary>
    static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }
    Peer Start(string mode, int port, params string[] extra) { var peer = new Peer(mode, port, extra); peers.Add(peer); return peer; }
    (Peer server, Peer client) Pair(params string[] extra)
    {
        int port = FreePort();
        Peer server = Start("--server", port, extra);
        Assert.True(server.Saw("[Net] Server listening"), server.All());
        Peer client = Start("--client", port, extra);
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
        // A single spawn line across both calls shows the second call found the existing wolf.
        Assert.Equal(1, client.Count("Хати теперь рядом с тобой."));
    }

    [Fact]
    public void J37_NoServerAnswerSpawnsNoWolf()
    {
        // Nothing listens on the fresh port, so the client starts without a server.
        Peer client = Start("--client", FreePort());
        Assert.True(client.Saw("[Net] No server on port"), client.All());
        client.Do("console companion dog");
        // A 25 s limit gives the unanswered search time to give up.
        Assert.True(client.Saw("Сервер не подтвердил поиск Хати", 1, 25f), client.All());
        Assert.Equal(0, client.Count("Хати теперь рядом с тобой."));
    }

    [Fact]
    public void J37_LeaseGoesToTheOwnerAndKeepsTheWolfUnderItsOrders()
    {
        var (server, client) = Pair("--speed", "10");
        server.Do("console companion dog");
        Assert.True(server.Saw("Хати теперь рядом с тобой."), server.All());
        // The host's wolf is not handed to the client: the client gets a wolf of its own, then the lease on it.
        client.Do("console companion dog");
        Assert.True(client.Saw("Хати теперь рядом с тобой."), client.All());
        client.Do("wait 3", "console companion dog");
        Assert.True(client.Saw("Хати уже существует. Зову его к тебе."), client.All());
        client.Do("wait 2", "aim 4 34 4", "console companion dogstay");
        Assert.True(client.Saw("Хати идёт к месту и будет ждать."), client.All());
        // In the ring just outside the client's active range its sweep lets go of the wolf; the lease gives it back to the
        // client in the same pass and sends the server's copy.
        client.Do("console goto -100 0", "wait 7", "aim -96 34 4");
        // Real-time pause so the sweep can run at ten times speed before the server is asked for
        // the owners.
        Thread.Sleep(1500);
        server.Do("console owners AIFriend_Hati");
        Assert.True(server.Saw("owned by"), server.All());
        Thread.Sleep(500);
        // Peer ids are cut from the join lines: the text after the marker up to the first '.'. A
        // missing marker makes the index [1] throw.
        string joined = server.All().Split("[Net] Client joined: ")[1].Split('.')[0], me = client.All().Split("[Net] Joined server ")[1].Split('.')[0];
        // One line per wolf, starting "AIFriend_Hati <id>:" and ending "owned by <id>"; each
        // player must own its own wolf.
        string[] owners = Array.FindAll(server.All().Split('\n'), l => l.StartsWith("AIFriend_Hati "));
        Assert.Equal(2, owners.Length);
        Assert.Contains(owners, l => l.StartsWith("AIFriend_Hati " + joined + ":") && l.EndsWith(" owned by " + joined));
        Assert.Contains(owners, l => l.StartsWith("AIFriend_Hati " + me + ":") && l.EndsWith(" owned by " + me));
        // The client's far orders are never undone by such a copy.
        for (int i = 1; i <= 10; i++)
        {
            client.Do("console companion dogfollow", "wait 0.5", "console companion status", "console companion dogstay", "wait 0.5", "console companion status");
            // Saw counts all lines so far, so round i needs the i-th Follow and the i-th Stay
            // status; an order undone by a copy would leave a round short.
            Assert.True(client.Saw("Хати 0.7.37: Follow", i, 5f) && client.Saw("Хати 0.7.37: Stay", i, 5f), client.All());
        }
        client.Do("console companion dogfollow", "wait 20", "console where Хати");
        Assert.True(client.Saw("Хати at "), client.All());
        // Takes the second comma-separated component of the reported position, parsed with the
        // invariant culture, and requires it between 0 and 10.
        Assert.InRange(float.Parse(client.All().Split("Хати at ")[1].Split(", ")[1].Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture), 0f, 10f);
    }

    [Fact]
    public void J37_SaddleRefusedToAnotherPlayer_PreyKillReachesTheOwner()
    {
        var (server, client) = Pair();
        client.Do("console companion dog", "wait 3", "console give AIFriend_HatiSaddle", "aim Хати", "press Alpha1");
        Assert.True(client.Saw("Saddle put on"), client.All());
        server.Do("wait 2", "aim Хати", "press LeftShift+E", "wait 1");
        Assert.True(server.Saw("Подойди к своему Хати"), server.All());
        // The server player is refused and no ride line appears on the server.
        Assert.Equal(0, server.Count("[Ride]"));
        client.Do("wait 1", "aim Хати", "press LeftShift+E");
        Assert.True(client.Saw("[Ride] Friend mounts Хати."), client.All());
        // A deer of the server's, bitten by the client's wolf: it dies on the server, the loot lands in the client's pocket.
        client.Do("press LeftControl", "wait 1", "press F6", "click Охотиться вместе", "press Escape", "wait 3", "aim 30 35 0");
        server.Do("aim 30 35 0", "console spawn Deer 1 25");
        Assert.True(server.Saw("Spawned 1 Deer."), server.All());
        client.Do("wait 2", "aim Deer", "press F6", "click Взять цель под прицелом", "press Escape");
        Assert.True(server.Saw("[Death] Deer died."), server.All());
        for (int i = 0; i < 10 && client.Count("Карман: 1/15") == 0; i++) { client.Do("wait 1", "console companion status"); Thread.Sleep(1000); }
        Assert.True(client.Saw("Карман: 1/15", 1, 2f), client.All());
    }

    [Fact]
    public void J37_HabitLineIsSpokenOnTheOwnersPeerOnly()
    {
        // Six times real time, so the night's first howl (60-120 s after dusk) comes within half a minute.
        var (server, client) = Pair("--speed", "6");
        client.Do("console companion dog", "wait 2", "console time night");
        server.Do("console time night");
        Assert.True(client.Saw("[sound] a wolf howls", 1, 40f), client.All());
        // Exactly one of the two habit lines must be heard on the client.
        Assert.True(client.Count("[Хати says] Луна опять убегает.") + client.Count("[Хати says] Ау-у…") == 1, client.All());
        Assert.Equal(0, server.Count("[Хати says]"));
    }
}
