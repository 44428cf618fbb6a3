/*
 * Drives the GTK window on a real display by reaching its private widgets through reflection.
 * Tests set entries and the port rule store directly, click buttons, then pump the GTK main loop
 * until the status label or log text shows the expected state. Connection tests also probe the
 * forwarded server ports through Ssh, so each check covers both the window state and the actual
 * tunnel. Dialogs the window opens are answered from GLib timeouts that fire while the dialog is
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Gtk;
using Xunit;

// The real window on the display that tests/run.sh starts, driven through its own widgets.
public class WindowTests
{
    /// <summary>
    /// GTK must be initialised once before any widget is created. xUnit makes a new instance, and
    /// so a new window, for each test.
    /// </summary>
    static WindowTests() => Application.Init();

    readonly CgnatBypassAppWindow _window = new CgnatBypassAppWindow();

    /// <summary>
    /// This reads a private instance field by name. A wrong name makes GetField return null, and
    /// the GetValue call then throws.
    /// </summary>
    T Field<T>(string name) => (T)typeof(CgnatBypassAppWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_window);

    string Status => Field<Label>("_statusLabel").Text;
    string Log => Field<TextView>("_logTextView").Buffer.Text;
    ListStore Rules => Field<ListStore>("_portMappingStore");

    /// <summary>
    /// Status and log updates only appear once pending events are processed, so this drains them
    /// every 10 ms until the condition holds or 20 seconds pass.
    /// </summary>
    static bool Pump(Func<bool> done)
    {
        for (var end = DateTime.Now.AddSeconds(20); DateTime.Now < end; Thread.Sleep(10))
        {
            while (Application.EventsPending()) Application.RunIteration(false);
            if (done()) return true;
        }
        return false;
    }

    /// <summary>
    /// Flattens a widget and, recursively, the children of every container, so buttons and spin
    /// buttons can be found without field names.
    /// </summary>
    static IEnumerable<Widget> Tree(Widget widget) =>
        new[] { widget }.Concat(widget is Container container ? container.Children.SelectMany(Tree) : Enumerable.Empty<Widget>());

    List<(uint, uint)> RuleList()
    {
        var rules = new List<(uint, uint)>();
        // Columns 0 and 1 hold the server and local ports, and returning false keeps Foreach going
        // over every row.
        Rules.Foreach((model, path, iter) => { rules.Add(((uint)model.GetValue(iter, 0), (uint)model.GetValue(iter, 1))); return false; });
        return rules;
    }

    // Fills in the server and one rule from a free server port to a local service; returns that server port.
    int FillIn(string text)
    {
        Field<Entry>("_hostEntry").Text = Ssh.Host;
        Field<SpinButton>("_portSpinButton").Value = int.Parse(Ssh.Port);
        Field<Entry>("_userEntry").Text = Ssh.User;
        int remote = Ssh.FreePort();
        // Clearing drops the default rules, so only the one probed rule is forwarded.
        Rules.Clear();
        Rules.AppendValues((uint)remote, (uint)Ssh.Serve(text));
        return remote;
    }

    /// <summary>
    /// The same button connects or disconnects depending on the current state.
    /// </summary>
    void Click() => Field<Button>("_connectButton").Click();

    void ConnectAndDisconnect(int remote, string text)
    {
        Click();
        Assert.True(Pump(() => Status == "Status: Connected"), Log);
        Assert.True(Pump(() => Log.Contains($"Forwarding remote (VPS) port {remote} to local port")), Log);
        Assert.Equal(text, Ssh.ReadThrough(remote));
        Click();
        Assert.True(Pump(() => Status == "Status: Disconnected"), Log);
        Assert.True(Ssh.Closed(remote));
    }

    [Fact]
    public void OpensWithDefaultsAndAddsAndRemovesRules()
    {
        // The window opens with two default rules and password authentication shown.
        Assert.Equal(new List<(uint, uint)> { (8080, 80), (3389, 3389) }, RuleList());
        Assert.True(Field<Entry>("_passwordEntry").Parent.Visible);
        Assert.False(Field<FileChooserButton>("_keyFileChooser").Parent.Visible);
        Field<RadioButton>("_keyAuthRadio").Active = true;
        Assert.False(Field<Entry>("_passwordEntry").Parent.Visible);
        Assert.True(Field<FileChooserButton>("_keyFileChooser").Parent.Visible);

        // The rule list is read right after the Add click, so the click is expected to return only
        // once the dialog has answered. This timer polls every 50 ms and returns true until a
        // visible dialog appears. It then sets the first spin button as the server port and the
        // second as the local port, and removes itself by returning false.
        GLib.Timeout.Add(50, () =>
        {
            var dialog = Window.ListToplevels().OfType<Dialog>().FirstOrDefault(d => d.Visible);
            if (dialog == null) return true;
            var spins = Tree(dialog).OfType<SpinButton>().ToList();
            spins[0].Value = 9000;
            spins[1].Value = 3000;
            dialog.Respond(ResponseType.Ok);
            return false;
        });
        Tree(_window).OfType<Button>().First(b => b.Label == Stock.Add).Click();
        Assert.Equal(new List<(uint, uint)> { (8080, 80), (3389, 3389), (9000, 3000) }, RuleList());

        var remove = Tree(_window).OfType<Button>().First(b => b.Label == Stock.Remove);
        // Selecting row 0 makes the removal drop the (8080, 80) rule.
        Field<TreeView>("_portMappingView").Selection.SelectPath(new TreePath("0"));
        remove.Click();
        Assert.Equal(new List<(uint, uint)> { (3389, 3389), (9000, 3000) }, RuleList());
        Field<TreeView>("_portMappingView").Selection.UnselectAll();
        // With nothing selected, removal is expected to log a hint and keep both rules.
        remove.Click();
        Assert.True(Pump(() => Log.Contains("Please select a port rule to remove.")));
        Assert.Equal(2, RuleList().Count);
        _window.Destroy();
    }

    [Fact]
    public void ConnectWithPasswordOrKeyForwardsAndDisconnectClosesThePort()
    {
        int remote = FillIn("through-window");
        Click();
        // An empty password is expected to be rejected before any connection, leaving the status
        // at Error.
        Assert.True(Pump(() => Status == "Status: Error"), Log);
        Assert.Contains("Error: Password cannot be empty.", Log);
        Field<Entry>("_passwordEntry").Text = Ssh.Pass;
        ConnectAndDisconnect(remote, "through-window");

        Field<RadioButton>("_keyAuthRadio").Active = true;
        var chooser = Field<FileChooserButton>("_keyFileChooser");
        chooser.SetFilename(Ssh.Key);
        // The chooser's filename can update later than SetFilename, so the test waits until it
        // reports the key path.
        Assert.True(Pump(() => chooser.Filename == Ssh.Key));
        ConnectAndDisconnect(remote, "through-window");

        // A VPS port that is already taken ends the connection in an error, not the program.
        Rules.AppendValues((uint)Ssh.Serve("taken"), 80u);
        Click();
        Assert.True(Pump(() => Status == "Status: Error"), Log);
        // The earlier rule's port must close as well, which shows the whole connection was
        // dropped.
        Assert.True(Ssh.Closed(remote));
        _window.Destroy();
    }

    [Fact]
    public void ClosingWhileConnectedDisconnectsAndQuits()
    {
        int remote = FillIn("closing");
        Field<Entry>("_passwordEntry").Text = Ssh.Pass;
        Click();
        Assert.True(Pump(() => Log.Contains("Forwarding remote (VPS) port")), Log);
        bool timedOut = false;
        // Close is queued so it runs inside Application.Run, and the window is expected to
        // disconnect and quit the loop itself.
        GLib.Timeout.Add(50, () => { _window.Close(); return false; });
        // This guard ends the loop after 20 seconds if the window never quits it, and records that
        // the time ran out.
        uint guard = GLib.Timeout.Add(20000, () => { timedOut = true; Application.Quit(); return false; });
        Application.Run();
        // The guard is removed so it cannot fire inside a later loop.
        GLib.Source.Remove(guard);
        Assert.False(timedOut);
        Assert.True(Ssh.Closed(remote));
        _window.Destroy();
    }
}
