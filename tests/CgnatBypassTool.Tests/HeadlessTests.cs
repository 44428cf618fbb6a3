/*
 * Runs the built program without a display as a child process and checks its console behaviour:
 * command-line options, the cgnat_config.json file in its working folder, the interactive setup
 * read from standard input, error messages, and the fallback when a display cannot be opened. Each
 * test starts one or more Tool processes and waits for the running message. It then pulls text
 * through each forwarded server port with Ssh.ReadThrough and stops the program with SIGINT. This
 * way a test checks both the console output and that the tunnel really relays and later closes.
 */
using System.IO;
using System.Text.Json;
using Xunit;

public class HeadlessTests
{
    [Fact]
    public void OptionsConnectForwardEveryRuleAndCtrlCShutsDown()
    {
        // Each local service answers with its own text, so reading a server port shows which rule
        // it reached.
        int local1 = Ssh.Serve("first"), local2 = Ssh.Serve("second");
        int remote1 = Ssh.FreePort(), remote2 = Ssh.FreePort();
        // Empty input closes standard input at once. Passing no display and no folder gives a
        // headless run in a fresh temporary folder.
        using var tool = new Tool("", null, null, "--host", Ssh.Host, "--port", Ssh.Port, "--user", Ssh.User, "--pass", Ssh.Pass,
            "--forward", $"{remote1}:{local1}", "--forward", $"{remote2}:{local2}");
        Assert.True(tool.WaitFor("Application is running"), tool.Output);
        Assert.Contains($"Forwarding remote (VPS) port {remote1} to local port {local1}. Tunnel is active.", tool.Output);
        Assert.Equal("first", Ssh.ReadThrough(remote1));
        Assert.Equal("second", Ssh.ReadThrough(remote2));
        // Interrupt returns all output after exit, and the closed server port confirms that the
        // forward itself was torn down, not just the process.
        Assert.Contains("Shutdown complete.", tool.Interrupt());
        Assert.True(Ssh.Closed(remote1));
    }

    [Fact]
    public void ConfigFileRulesRelayAndForwardOptionReplacesThem()
    {
        int local = Ssh.Serve("from-file");
        int remote1 = Ssh.FreePort(), remote2 = Ssh.FreePort(), remote3 = Ssh.FreePort();
        string folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "cgnat_config.json"), JsonSerializer.Serialize(new HeadlessConfig
        {
            Host = Ssh.Host, Port = int.Parse(Ssh.Port), User = Ssh.User, KeyFile = Ssh.Key,
            PortForwards = { $"{remote1}:{local}", $"{remote2}:{local}" }
        }));
        // No options are given, so the program is expected to take the host, credentials and both
        // rules from the file in its working folder.
        using (var tool = new Tool("", null, folder))
        {
            Assert.True(tool.WaitFor("Application is running"), tool.Output);
            Assert.Equal("from-file", Ssh.ReadThrough(remote1));
            Assert.Equal("from-file", Ssh.ReadThrough(remote2));
            tool.Interrupt();
        }
        // Same folder, now with one --forward: the file's rules must not be added, so both earlier
        // ports are expected to stay closed.
        using (var tool = new Tool("", null, folder, "--forward", $"{remote3}:{local}"))
        {
            Assert.True(tool.WaitFor("Application is running"), tool.Output);
            Assert.Equal("from-file", Ssh.ReadThrough(remote3));
            Assert.True(Ssh.Closed(remote1));
            Assert.True(Ssh.Closed(remote2));
            tool.Interrupt();
        }
    }

    [Fact]
    public void InteractiveSetupWritesConfigAndRelays()
    {
        int local = Ssh.Serve("set-up"), remote = Ssh.FreePort();
        // The scripted answers come in order: host, user, port, k for key authentication, key
        // path, one rule, then an empty line to end the rule list.
        using (var tool = new Tool($"{Ssh.Host}\n{Ssh.User}\n{Ssh.Port}\nk\n{Ssh.Key}\n{remote}:{local}\n\n", null, null))
        {
            Assert.True(tool.WaitFor("Application is running"), tool.Output);
            Assert.Equal("set-up", Ssh.ReadThrough(remote));
            tool.Interrupt();
            var saved = JsonSerializer.Deserialize<HeadlessConfig>(File.ReadAllText(Path.Combine(tool.Folder, "cgnat_config.json")));
            // Key authentication is expected to save a null password.
            Assert.Equal((Ssh.Host, int.Parse(Ssh.Port), Ssh.User, Ssh.Key, null), (saved.Host, saved.Port, saved.User, saved.KeyFile, saved.Password));
            Assert.Equal(new[] { $"{remote}:{local}" }, saved.PortForwards);
        }
        // This run gets a new temporary folder, and the empty first answer for the host is
        // expected to cancel setup before any file is written.
        using (var tool = new Tool($"\n{Ssh.User}\n\np\n{Ssh.Pass}\n\n", null, null))
        {
            Assert.Contains("Setup cancelled. Exiting.", tool.Exit());
            Assert.False(File.Exists(Path.Combine(tool.Folder, "cgnat_config.json")));
        }
    }

    [Fact]
    public void ErrorsAreReported()
    {
        using (var tool = new Tool("", null, null, "--host", Ssh.Host))
        {
            string output = tool.Exit();
            Assert.Contains("Error: Configuration is incomplete or invalid.", output);
            Assert.Contains("Usage: CgnatBypassTool", output);
        }
        // The options are valid but the password is wrong, and the failure must still reach the
        // shutdown path.
        using (var tool = new Tool("", null, null, "--host", Ssh.Host, "--port", Ssh.Port, "--user", Ssh.User, "--pass", "wrong-password"))
        {
            string output = tool.Exit();
            Assert.Contains("An error occurred:", output);
            Assert.Contains("Shutdown complete.", output);
        }
        // No port is given, and the missing key file is expected to be reported without a
        // connection.
        using (var tool = new Tool("", null, null, "--host", Ssh.Host, "--user", Ssh.User, "--keyfile", "/nonexistent/key"))
        {
            Assert.Contains("Error: Key file not found", tool.Exit());
        }
    }

    [Fact]
    public void UnopenableDisplayFallsBackToHeadlessSetup()
    {
        // Starting at 90, this skips each display number that has an X socket or lock file, so no
        // X server answers on the chosen one.
        int display = 90;
        while (File.Exists($"/tmp/.X11-unix/X{display}") || File.Exists($"/tmp/.X{display}-lock")) display++;
        using var tool = new Tool("", $":{display}", null);
        string output = tool.Exit();
        Assert.Contains("GUI initialization failed", output);
        Assert.Contains("Falling back to headless mode", output);
        Assert.Contains("Setup cancelled. Exiting.", output);
        // The fallback followed by a cancelled setup is expected to count as a normal exit.
        Assert.Equal(0, tool.ExitCode);
    }
}
