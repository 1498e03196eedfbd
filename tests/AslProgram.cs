using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using PipeConnector;
using ClientMain = PipeConnector.ClientDataHandler.MainHandler;

namespace Tests;

/// <summary>
/// The built ASLConnector program, started from the test output folder as a user would (apphost, or
/// `dotnet ASLConnector.dll`), its stdout/stderr captured, and one PipeConnector client talking to it.
/// Dispose ends the client and, if the program is still up, kills it (with its bridge child).
/// </summary>
sealed class AslProgram : IDisposable
{
    readonly Process process;
    readonly StringBuilder stdout = new(), stderr = new();
    readonly ConcurrentQueue<string> received = new();
    PipeClient client;
    Thread reader;
    bool closed;

    public AslProgram(params (string Name, string Value)[] environment)
    {
        string dir = AppContext.BaseDirectory;
        string apphost = Path.Combine(dir, OperatingSystem.IsWindows() ? "ASLConnector.exe" : "ASLConnector");
        var info = File.Exists(apphost) ? new ProcessStartInfo(apphost)
            : new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(dir, "ASLConnector.dll") } };
        info.WorkingDirectory = dir;
        info.UseShellExecute = false;
        info.RedirectStandardOutput = info.RedirectStandardError = true;
        foreach (var (name, value) in environment) info.Environment[name] = value;
        process = new Process { StartInfo = info };
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (stdout) stdout.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (stderr) stderr.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Stdout { get { lock (stdout) return stdout.ToString(); } }
    public string Stderr { get { lock (stderr) return stderr.ToString(); } }
    /// <summary>Every message the client received, "Header:\ntext", in arrival order of their handlers.</summary>
    public string[] Received => received.ToArray();
    string Output => $"\n--- program stdout:\n{Stdout}--- program stderr:\n{Stderr}--- received:\n{string.Join("\n|", Received)}";

    /// <summary>Connects the client (PipeClient.Start goes straight to the pipes), starts its reader thread, returns its MainHandler.</summary>
    public ClientMain Connect()
    {
        var pipe = new PipeClient();
        var start = Task.Run(() => pipe.Start("ProgramTests"));
        Assert.True(start.Wait(TimeSpan.FromSeconds(20)) && start.Result, "client did not connect" + Output);
        pipe.NewDataEvent += (_, e) => received.Enqueue(e.Data);
        var main = new ClientMain(pipe);
        client = pipe;
        // ReadData lets the OverflowException of a pipe closed under it (program gone without the
        // protocol close) escape, which on a plain thread would take the test host down.
        reader = new Thread(() => { try { pipe.ReadData(); } catch (OverflowException) { received.Enqueue("(pipe closed under the reader)"); } })
            { IsBackground = true, Name = "ProgramTests reader" };
        reader.Start();
        return main;
    }

    /// <summary>Polls the condition (exceptions count as false) until it holds or the time is up.</summary>
    public void WaitFor(Func<bool> condition, string what, double seconds = 10)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        {
            bool ok;
            try { ok = condition(); } catch { ok = false; }
            if (ok) return;
            if (watch.Elapsed.TotalSeconds > seconds) Assert.Fail($"timed out after {seconds} s waiting for {what}{Output}");
            Thread.Sleep(50);
        }
    }

    /// <summary>Runs a blocking client call with a time limit.</summary>
    public T Within<T>(Func<T> call, string what, double seconds = 10)
    {
        var task = Task.Run(call);
        Assert.True(task.Wait(TimeSpan.FromSeconds(seconds)), $"{what} did not return within {seconds} s{Output}");
        return task.Result;
    }

    /// <summary>
    /// Sends the protocol close, waits for the ACK and the reader thread, then for the program to exit by
    /// itself with code 0; returns the seconds from the ACK to the exit.
    /// </summary>
    public double CloseAndWaitForExit(double seconds = 30)
    {
        client.Close();
        closed = true;
        WaitFor(() => received.Contains("Server:\nACK"), "the close ACK");
        Assert.True(reader.Join(10000), "the client's reader thread did not end" + Output);
        var watch = Stopwatch.StartNew();
        Assert.True(process.WaitForExit(TimeSpan.FromSeconds(seconds)), $"program did not exit within {seconds} s of the close{Output}");
        double elapsed = watch.Elapsed.TotalSeconds;
        process.WaitForExit();   // drains the captured output
        Assert.True(process.ExitCode == 0, $"exit code {process.ExitCode}{Output}");
        return elapsed;
    }

    /// <summary>Closes the client's pipes without the protocol close, as a plug-in that dies would.</summary>
    public void DropClient()
    {
        client.Kill();
        closed = true;
    }

    public void Dispose()
    {
        if (client != null && !closed) try { client.Kill(); } catch { }
        try
        {
            // Without a client it would wait for one forever; after one left it exits by itself.
            if (!process.HasExited && (client == null || !process.WaitForExit(TimeSpan.FromSeconds(30))))
            {
                process.Kill(true);
                process.WaitForExit(5000);
            }
        }
        catch (InvalidOperationException) { }
        process.Dispose();
    }
}

/// <summary>Puts the program's config file, where the session commands store their settings, back as it was.</summary>
sealed class StoredSettings : IDisposable
{
    readonly string file = Path.Combine(AppContext.BaseDirectory, "ASLConnector.dll.config");
    readonly string found;

    public StoredSettings() => found = File.ReadAllText(file);

    public void Dispose() => File.WriteAllText(file, found);
}
