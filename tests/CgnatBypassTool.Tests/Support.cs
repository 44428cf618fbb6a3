/*
 * Holds test helpers shared by the headless and window tests. Ssh reads the SSH server settings
 * from environment variables, opens local loopback services and probes server ports by polling for
 * up to 15 seconds. Tool starts the built program with dotnet in its own working folder, feeds it
 * scripted standard input, gathers its output and stops it with SIGINT, or kills it when disposed.
 * A forward is checked end to end: a client connects to the server port and expects to read back
 * the text of the Serve listener behind the rule.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

// The SSH server that tests/run.sh starts on 127.0.0.1, and the loopback ports the forwards use.
static class Ssh
{
    /// <summary>
    /// Each value is null when its variable is unset, so the tests depend on the environment that
    /// starts the server.
    /// </summary>
    public static string Host => Environment.GetEnvironmentVariable("SSH_TEST_HOST");
    public static string Port => Environment.GetEnvironmentVariable("SSH_TEST_PORT");
    public static string User => Environment.GetEnvironmentVariable("SSH_TEST_USER");
    public static string Pass => Environment.GetEnvironmentVariable("SSH_TEST_PASS");
    public static string Key => Environment.GetEnvironmentVariable("SSH_TEST_KEY");

    public static int FreePort()
    {
        // Port 0 lets the system pick a free port. The listener is stopped before returning so
        // that the program under test can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // A local service that sends its text to each client; returns its port.
    public static int Serve(string text)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The accept loop keeps running for the rest of the test run. Disposing each client after
        // the write closes the connection, which lets ReadToEnd in ReadThrough finish.
        Task.Run(async () =>
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(text));
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    // What a client of the server's (VPS) port reads; null when the port never opens.
    public static string ReadThrough(int port)
    {
        // This retries every 100 ms for up to 15 seconds because the forward can open some time
        // after the program starts or connects. A refused connection throws SocketException and is
        // retried.
        for (var end = DateTime.Now.AddSeconds(15); DateTime.Now < end; Thread.Sleep(100))
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 5000 };
                return new StreamReader(client.GetStream()).ReadToEnd();
            }
            catch (SocketException) { }
        }
        return null;
    }

    public static bool Closed(int port)
    {
        // A successful connect means the port still accepts. The first refusal returns true, and
        // 15 seconds of accepted connections return false.
        for (var end = DateTime.Now.AddSeconds(15); DateTime.Now < end; Thread.Sleep(100))
        {
            try { using var client = new TcpClient("127.0.0.1", port); }
            catch (SocketException) { return true; }
        }
        return false;
    }
}

// The built program run headless as a child process in a working folder of its own.
sealed class Tool : IDisposable
{
    [DllImport("libc")] static extern int kill(int pid, int sig);

    readonly Process _process;
    readonly StringBuilder _output = new StringBuilder();

    public string Folder { get; }

    /// <summary>
    /// A null display removes DISPLAY so the program cannot open a window. A null folder gives a
    /// fresh temporary folder, which keeps config files apart between runs.
    /// </summary>
    public Tool(string input, string display, string folder, params string[] args)
    {
        Folder = folder ?? Directory.CreateTempSubdirectory().FullName;
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(typeof(CgnatBypassApp).Assembly.Location);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        if (display == null) info.Environment.Remove("DISPLAY"); else info.Environment["DISPLAY"] = display;
        _process = new Process { StartInfo = info };
        // Output and error events arrive on pool threads, so both append into one buffer under the
        // same lock that Output takes.
        _process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // Closing standard input after the scripted answers makes any further prompt read end of
        // input.
        _process.StandardInput.Write(input);
        _process.StandardInput.Close();
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    public bool WaitFor(string text)
    {
        for (var end = DateTime.Now.AddSeconds(20); DateTime.Now < end; Thread.Sleep(50))
        {
            if (Output.Contains(text)) return true;
            // Lines can still be queued after the process exits, so the check repeats on the
            // complete output.
            if (_process.HasExited) return Exit().Contains(text);
        }
        return false;
    }

    // Ctrl+C: SIGINT, then the program's own shutdown.
    public string Interrupt()
    {
        kill(_process.Id, 2);
        return Exit();
    }

    public string Exit()
    {
        // The timed wait bounds a hung program. The untimed wait after it returns once redirected
        // output has been fully read, so Output is complete.
        if (_process.WaitForExit(20000)) _process.WaitForExit();
        return Output;
    }

    public int ExitCode => _process.ExitCode;

    public void Dispose()
    {
        // This kills the whole process tree of a program that is still running, for example after
        // a failed assertion.
        if (!_process.HasExited) _process.Kill(true);
    }
}
