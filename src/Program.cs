/*
 * Opens an SSH session to a remote server and has the server forward chosen remote ports back to
 * ports on this machine's loopback address, driven either by a GTK window or by the console. Main
 * picks the mode: any command-line argument forces headless mode, otherwise the GUI runs when a
 * display seems available and falls back to headless mode if GTK cannot start. In the window, the
 * connection fields and a list of remote/local port pairs feed Connect, which authenticates on a
 * worker thread and then returns to the GTK main loop to start each forward; Disconnect undoes
 * that state. Headless mode builds a HeadlessConfig from a JSON file, interactive prompts and
 * arguments, checks it, and then keeps the tunnels open until Ctrl+C.
 */
using Gtk;
using Renci.SshNet;
using Renci.SshNet.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json; // Required for reading/writing the JSON config file
using System.Threading; // Required for graceful shutdown
using System.Threading.Tasks;

#nullable disable

// The GUI window class
public class CgnatBypassAppWindow : Window
{
    // GUI Elements
    private Entry _hostEntry, _userEntry, _passwordEntry;
    private SpinButton _portSpinButton;
    private RadioButton _passwordAuthRadio, _keyAuthRadio;
    private FileChooserButton _keyFileChooser;
    private Button _connectButton;
    private Label _statusLabel;
    /// <summary>
    /// Column 0 holds the remote (server) port and column 1 the local port, both as uint; Connect
    /// and OnAddPortClicked rely on these exact types when casting values in and out.
    /// </summary>
    private ListStore _portMappingStore;
    private TreeView _portMappingView;
    private TextView _logTextView;

    // Logic variables
    private SshClient _sshClient;
    /// <summary>
    /// Changed only on the GTK main thread: set true inside Connect's success callback and false in
    /// Disconnect. It decides whether the button connects or disconnects, and whether closing the
    /// window tears down the session.
    /// </summary>
    private bool _isConnected = false;
    /// <summary>
    /// Holds the forwards that started successfully so Disconnect can stop them; a forward whose
    /// Start throws is not added.
    /// </summary>
    private List<ForwardedPortRemote> _forwardedPorts = new List<ForwardedPortRemote>();

    public CgnatBypassAppWindow() : base("CGNAT Bypass Tool")
    {
        SetDefaultSize(600, 700);
        DeleteEvent += OnDeleteEvent;
        BorderWidth = 10;
        var mainVBox = new VBox(false, 6);
        Add(mainVBox);
        var connectionFrame = new Frame("Server Settings");
        mainVBox.PackStart(connectionFrame, false, false, 0);
        var connectionVBox = new VBox(false, 5) { BorderWidth = 5 };
        connectionFrame.Add(connectionVBox);
        var hostBox = new HBox(false, 5);
        connectionVBox.PackStart(hostBox, false, false, 0);
        hostBox.PackStart(new Label("Host:"), false, false, 0);
        _hostEntry = new Entry { TooltipText = "IP address or hostname of the SSH server" };
        hostBox.PackStart(_hostEntry, true, true, 0);
        hostBox.PackStart(new Label("Port:"), false, false, 0);
        _portSpinButton = new SpinButton(1, 65535, 1) { Value = 22 };
        hostBox.PackStart(_portSpinButton, false, false, 0);
        var userBox = new HBox(false, 5);
        connectionVBox.PackStart(userBox, false, false, 0);
        userBox.PackStart(new Label("User:"), false, false, 0);
        _userEntry = new Entry { TooltipText = "Username for the SSH server" };
        userBox.PackStart(_userEntry, true, true, 0);
        var authTypeBox = new HBox(true, 5);
        connectionVBox.PackStart(authTypeBox, false, false, 5);
        _passwordAuthRadio = new RadioButton("Password");
        // Passing the first radio button puts both buttons in one group, so only one can be active
        // at a time.
        _keyAuthRadio = new RadioButton(_passwordAuthRadio, "Private Key");
        authTypeBox.PackStart(_passwordAuthRadio, true, true, 0);
        authTypeBox.PackStart(_keyAuthRadio, true, true, 0);
        var passwordBox = new HBox(false, 5);
        connectionVBox.PackStart(passwordBox, false, false, 0);
        passwordBox.PackStart(new Label("Pass:"), false, false, 0);
        _passwordEntry = new Entry { Visibility = false, TooltipText = "Password for the SSH user" };
        passwordBox.PackStart(_passwordEntry, true, true, 0);
        var keyFileBox = new HBox(false, 5);
        connectionVBox.PackStart(keyFileBox, false, false, 0);
        keyFileBox.PackStart(new Label("Key: "), false, false, 0);
        _keyFileChooser = new FileChooserButton("Select Private Key File", FileChooserAction.Open);
        keyFileBox.PackStart(_keyFileChooser, true, true, 0);
        // Only the password button is subscribed; because the two share a group, choosing the key
        // option also toggles this button off and raises the event.
        _passwordAuthRadio.Toggled += (sender, args) => ToggleAuthFields();
        var portsFrame = new Frame("Port Forwarding Rules");
        mainVBox.PackStart(portsFrame, true, true, 0);
        var portsHBox = new HBox(false, 5) { BorderWidth = 5 };
        portsFrame.Add(portsHBox);
        var scrolledPortsWindow = new ScrolledWindow();
        portsHBox.PackStart(scrolledPortsWindow, true, true, 0);
        _portMappingStore = new ListStore(typeof(uint), typeof(uint));
        _portMappingView = new TreeView(_portMappingStore);
        scrolledPortsWindow.Add(_portMappingView);
        // The seed rows map remote 8080 to local 80 and remote 3389 to local 3389; the u suffix
        // makes the values uint to match the store's column types.
        _portMappingStore.AppendValues(8080u, 80u);
        _portMappingStore.AppendValues(3389u, 3389u);
        _portMappingView.AppendColumn("VPS Port", new CellRendererText(), "text", 0);
        _portMappingView.AppendColumn("Local Port", new CellRendererText(), "text", 1);
        var portButtonsVBox = new VBox(true, 5);
        portsHBox.PackStart(portButtonsVBox, false, false, 0);
        var addPortButton = new Button(Stock.Add);
        addPortButton.Clicked += OnAddPortClicked;
        portButtonsVBox.PackStart(addPortButton, false, false, 0);
        var removePortButton = new Button(Stock.Remove);
        removePortButton.Clicked += OnRemovePortClicked;
        portButtonsVBox.PackStart(removePortButton, false, false, 0);
        var statusBox = new HBox(false, 10);
        mainVBox.PackStart(statusBox, false, false, 0);
        _statusLabel = new Label("Status: Disconnected");
        statusBox.PackStart(_statusLabel, true, true, 0);
        _connectButton = new Button("Connect");
        _connectButton.Clicked += OnConnectButtonClicked;
        statusBox.PackStart(_connectButton, true, true, 0);
        var logFrame = new Frame("Logs");
        mainVBox.PackStart(logFrame, true, true, 0);
        var scrolledWindow = new ScrolledWindow();
        logFrame.Add(scrolledWindow);
        _logTextView = new TextView { Editable = false, CursorVisible = false, WrapMode = WrapMode.Word, BorderWidth = 5 };
        scrolledWindow.Add(_logTextView);
        // Log posts to the main loop, so this line reaches the view once Application.Run starts
        // processing events.
        Log("Application initialized. Ready to connect.");
        ShowAll();
        // Must run after ShowAll, which would otherwise leave both the password row and the key
        // row visible; with Password active by default, this hides the key row.
        ToggleAuthFields();
    }

    private void ToggleAuthFields()
    {
        bool isPasswordAuth = _passwordAuthRadio.Active;
        // Hides the whole row, label and input together, by toggling the parent HBox instead of
        // the field itself.
        _passwordEntry.Parent.Visible = isPasswordAuth;
        _keyFileChooser.Parent.Visible = !isPasswordAuth;
    }

    /// <summary>
    /// Declared async void because GTK event handlers return void; the worker body inside Connect
    /// catches its own exceptions.
    /// </summary>
    private async void OnConnectButtonClicked(object sender, EventArgs e)
    {
        if (_isConnected)
        {
            // A user-initiated disconnect, so the status reads Disconnected rather than Error.
            Disconnect(false);
        }
        else
        {
            await Connect();
        }
    }

    private async Task Connect()
    {
        // Locks the inputs and the button so the settings can't change and Connect can't start
        // twice while the attempt runs; the finally block below re-enables them.
        SetSensitive(false);
        _connectButton.Label = "Connecting...";
        UpdateStatus("Status: Connecting...", "orange");
        // Every widget value is read here on the GTK thread and captured as a local, because the
        // Task.Run body runs on a worker thread and touches widgets only through
        // Application.Invoke.
        string host = _hostEntry.Text;
        int port = _portSpinButton.ValueAsInt;
        Log($"Attempting to connect to {host}:{port}...");
        string user = _userEntry.Text;
        bool isPasswordAuth = _passwordAuthRadio.Active;
        string password = _passwordEntry.Text;
        string keyFilePath = _keyFileChooser.Filename;

        await Task.Run(() =>
        {
            try
            {
                AuthenticationMethod authMethod;

                if (isPasswordAuth)
                {
                    // Both validation failures log and then throw, so the shared catch block
                    // performs the error disconnect and the status update.
                    if (string.IsNullOrEmpty(password))
                    {
                        Application.Invoke((s, a) => Log("Error: Password cannot be empty."));
                        throw new ArgumentNullException(nameof(password), "Password is required.");
                    }
                    authMethod = new PasswordAuthenticationMethod(user, password);
                }
                else
                {
                    if (string.IsNullOrEmpty(keyFilePath) || !File.Exists(keyFilePath))
                    {
                        Application.Invoke((s, a) => Log($"Error: Private key file not found at '{keyFilePath}'."));
                        throw new FileNotFoundException("Private key file is required and was not found.", keyFilePath);
                    }
                    var keyFile = new PrivateKeyFile(keyFilePath);
                    authMethod = new PrivateKeyAuthenticationMethod(user, keyFile);
                }

                var connectionInfo = new ConnectionInfo(host, port, user, authMethod);
                _sshClient = new SshClient(connectionInfo);
                // This is a blocking connect on the worker thread; authentication or network
                // failures throw and land in the catch.
                _sshClient.Connect();

                if (_sshClient.IsConnected)
                {
                    // Forward setup reads the port list store and updates widgets, so it runs back
                    // on the GTK main thread.
                    Application.Invoke((s, a) =>
                    {
                        Log("SSH connection successful!");
                        _isConnected = true;
                        _connectButton.Label = "Disconnect";
                        UpdateStatus("Status: Connected", "green");

                        // Returning true from this callback stops the iteration and returning
                        // false continues it, so the first forward that fails to start ends the
                        // loop after Disconnect has torn down the session. Example: with rows
                        // 8080→80 and 3389→3389, if starting 8080 throws, 3389 is never tried.
                        _portMappingStore.Foreach((model, path, iter) =>
                        {
                            uint remotePort = (uint)model.GetValue(iter, 0);
                            uint localPort = (uint)model.GetValue(iter, 1);
                            var port = new ForwardedPortRemote(remotePort, "127.0.0.1", localPort);
                            _sshClient.AddForwardedPort(port);
                            try { port.Start(); }
                            catch (Exception ex)
                            {
                                Log($"Error: {ex.Message}");
                                Disconnect(true);
                                return true;
                            }
                            _forwardedPorts.Add(port);
                            Log($"Forwarding remote (VPS) port {remotePort} to local port {localPort}.");
                            return false;
                        });
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure in validation, key loading or connecting is reported on the main
                // thread, and Disconnect(true) clears the partial state, including disposing a
                // client that was already created.
                Application.Invoke((s, a) =>
                {
                    Log($"Error: {ex.Message}");
                    Disconnect(true);
                });
            }
            finally
            {
                // Runs on success and on failure alike, re-enabling the inputs.
                Application.Invoke((s, a) => SetSensitive(true));
            }
        });
    }

    /// <summary>
    /// Callers run this on the GTK thread because it updates widgets directly. Ports are stopped
    /// before the client disconnects, and the null checks let it run when no client was ever
    /// created, as when validation fails. isError only selects the status text and the log wording.
    /// </summary>
    private void Disconnect(bool isError = false)
    {
        Log("Disconnecting...");
        foreach (var port in _forwardedPorts)
        {
            if (port.IsStarted) port.Stop();
        }
        _forwardedPorts.Clear();

        if (_sshClient?.IsConnected == true)
        {
            _sshClient.Disconnect();
        }
        _sshClient?.Dispose();
        // Clearing the field means the next Connect always creates a fresh client.
        _sshClient = null;

        _isConnected = false;
        _connectButton.Label = "Connect";

        if (!isError)
        {
            UpdateStatus("Status: Disconnected", "red");
            Log("Disconnected successfully.");
        }
        else
        {
            UpdateStatus("Status: Error", "red");
            Log("Disconnected due to an error.");
        }
    }

    private void OnAddPortClicked(object sender, EventArgs e)
    {
        // The using block disposes the dialog after Run returns, whichever button was pressed.
        using (var dialog = new Dialog("Add Port Rule", this, DialogFlags.Modal | DialogFlags.DestroyWithParent))
        {
            dialog.AddButton(Stock.Cancel, ResponseType.Cancel);
            dialog.AddButton(Stock.Ok, ResponseType.Ok);
            dialog.DefaultResponse = ResponseType.Ok;

            var remotePortSpinButton = new SpinButton(1, 65535, 1) { Value = 8080 };
            var localPortSpinButton = new SpinButton(1, 65535, 1) { Value = 8080 };

            var contentHBox = new HBox(false, 10) { BorderWidth = 10 };
            contentHBox.PackStart(new Label("VPS Port:"), false, false, 0);
            contentHBox.PackStart(remotePortSpinButton, true, true, 0);
            contentHBox.PackStart(new Label("Local Port:"), false, false, 0);
            contentHBox.PackStart(localPortSpinButton, true, true, 0);

            dialog.ContentArea.PackStart(contentHBox, true, true, 0);
            dialog.ShowAll();

            // Run blocks in a nested main loop until the dialog gets a response; only OK adds a
            // row, and Cancel or closing the dialog adds nothing.
            if (dialog.Run() == (int)ResponseType.Ok)
            {
                // The spin values are doubles limited to 1–65535, so the cast to uint keeps the
                // value, and uint matches the store's columns.
                _portMappingStore.AppendValues((uint)remotePortSpinButton.Value, (uint)localPortSpinButton.Value);
            }
        }
    }

    private void OnRemovePortClicked(object sender, EventArgs e)
    {
        TreeIter iter;
        if (_portMappingView.Selection.GetSelected(out iter))
        {
            // This only edits the list; forwards that are already running keep running, and the
            // change applies on the next Connect.
            _portMappingStore.Remove(ref iter);
        }
        else
        {
            Log("Please select a port rule to remove.");
        }
    }

    private void Log(string message)
    {
        // Marshals to the GTK main loop, so Log can be called from the worker thread in Connect as
        // well as from the UI thread; the line appears after Log returns, not during the call.
        Application.Invoke((sender, args) =>
        {
            var buffer = _logTextView.Buffer;
            // Reassigning Text rebuilds the whole buffer on every message.
            buffer.Text += $"> {message}\n";
            // A mark at the end followed by the scroll keeps the newest line visible.
            var mark = buffer.CreateMark("end", buffer.EndIter, false);
            _logTextView.ScrollToMark(mark, 0.0, false, 0.0, 0.0);
        });
    }

    private void UpdateStatus(string text, string color)
    {
        // Uses Pango markup, with a colour name such as 'orange', 'green' or 'red' as the span's
        // foreground.
        _statusLabel.Markup = $"<span foreground='{color}'>{text}</span>";
    }

    private void SetSensitive(bool isSensitive)
    {
        // Text fields become read-only rather than insensitive, so they stay readable while a
        // connection attempt runs; the radios, key chooser and button are disabled outright.
        _hostEntry.IsEditable = isSensitive;
        _portSpinButton.IsEditable = isSensitive;
        _userEntry.IsEditable = isSensitive;
        _passwordEntry.IsEditable = isSensitive;
        _passwordAuthRadio.Sensitive = isSensitive;
        _keyAuthRadio.Sensitive = isSensitive;
        _keyFileChooser.Sensitive = isSensitive;
        _connectButton.Sensitive = isSensitive;
    }

    protected void OnDeleteEvent(object sender, DeleteEventArgs a)
    {
        // Closes the tunnels and the session before the main loop stops.
        if (_isConnected) Disconnect(false);
        // Ends Application.Run in RunGui, which lets Main return.
        Application.Quit();
        // Marks the event as handled so GTK skips its default destroy of the window; the process
        // exits through the quit instead.
        a.RetVal = true;
    }
}

// Configuration class for headless mode
public class HeadlessConfig
{
    /// <summary>
    /// The property names double as the JSON keys in the config file and are matched as written
    /// when the file is read.
    /// </summary>
    public string Host { get; set; }
    public string User { get; set; }
    /// <summary>
    /// Password and KeyFile are alternatives: StartSshClient uses the password whenever it is
    /// non-empty and the key file otherwise.
    /// </summary>
    public string Password { get; set; }
    public string KeyFile { get; set; }
    /// <summary>
    /// Stays 22 when a loaded file or a new instance leaves Port unset.
    /// </summary>
    public int Port { get; set; } = 22;
    /// <summary>
    /// Each entry has the form 'remotePort:localPort', for example '8080:80'; entries that don't
    /// parse as two unsigned numbers are skipped at connect time.
    /// </summary>
    public List<string> PortForwards { get; set; } = new List<string>();
}

// Main application class
public class CgnatBypassApp
{
    /// <summary>
    /// A relative path, so the file is read and written in the current working directory.
    /// </summary>
    private const string ConfigFileName = "cgnat_config.json";

    public static void Main(string[] args)
    {
        // Any argument skips display detection entirely; RunHeadless applies the arguments on top
        // of the config file.
        if (args.Length > 0)
        {
            Console.WriteLine("Command-line arguments detected. Forcing headless mode.");
            RunHeadless(args).GetAwaiter().GetResult();
            return;
        }

        bool guiAvailable = false;
        // On Windows a GUI is assumed; elsewhere a missing or empty DISPLAY variable means
        // headless mode is used.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            guiAvailable = true;
        }
        else
        {
            string displayEnv = Environment.GetEnvironmentVariable("DISPLAY");
            guiAvailable = !string.IsNullOrEmpty(displayEnv);
        }

        if (guiAvailable)
        {
            try
            {
                Console.WriteLine("GUI environment detected. Attempting to start GUI mode...");
                RunGui();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"GUI initialization failed: {ex.Message}.");
                Console.WriteLine("\nFalling back to headless mode. Running interactive setup...");
                // args is always empty on this path, because any arguments already returned above;
                // headless mode therefore uses the config file or, without one, the interactive
                // setup.
                RunHeadless(args).GetAwaiter().GetResult();
            }
        }
        else
        {
            Console.WriteLine("No GUI environment detected. Starting in headless mode.");
            RunHeadless(args).GetAwaiter().GetResult();
        }
    }

    private static void RunGui()
    {
        string[] gtkArgs = new string[0];
        // InitCheck returns false instead of aborting when GTK cannot open a display; the thrown
        // exception sends Main to its headless fallback.
        if (!Gtk.Application.InitCheck("CgnatBypassTool", ref gtkArgs)) throw new Exception("Cannot open display");
        new CgnatBypassAppWindow();
        // Blocks until Application.Quit, which is called when the window is closed.
        Gtk.Application.Run();
    }

    private static async Task RunHeadless(string[] args)
    {
        // Attempt to load config from file first
        HeadlessConfig config = LoadConfig();

        // If no config was loaded from file AND no command-line arguments were given, run interactive setup.
        if (config == null && args.Length == 0)
        {
            // Reached only when the file is missing or unreadable and there are no arguments; a
            // setup that fails validation comes back as null and ends the run.
            Console.WriteLine("No configuration file found. Starting interactive setup...");
            config = CreateConfigInteractively();
            if (config == null)
            {
                Console.WriteLine("Setup cancelled. Exiting.");
                return;
            }
            // Saved before any arguments are applied; since args is empty here, the file holds
            // exactly what was entered.
            SaveConfig(config);
            Console.WriteLine("\nConfiguration saved to 'cgnat_config.json'. You can run the tool without arguments next time.");
        }

        // If arguments were passed, they override the loaded/created config
        if (args.Length > 0)
        {
            // With no config file, the arguments alone must supply the host, the user and a
            // credential.
            if (config == null) config = new HeadlessConfig();
            ParseArgumentsAndApply(config, args);
        }

        // Only the host, the user and one credential are checked; the port and the forward rules
        // are not.
        if (!IsConfigValid(config))
        {
            Console.WriteLine("Error: Configuration is incomplete or invalid.");
            PrintHeadlessUsage();
            return;
        }

        await StartSshClient(config);
    }

    private static async Task StartSshClient(HeadlessConfig config)
    {
        SshClient sshClient = null;
        var cancellationTokenSource = new CancellationTokenSource();

        // Setting Cancel keeps the process alive after Ctrl+C, so the token can unwind the awaits
        // below and the finally block can close the client.
        Console.CancelKeyPress += (sender, eventArgs) => {
            eventArgs.Cancel = true;
            cancellationTokenSource.Cancel();
            Console.WriteLine("\nCtrl+C detected. Shutting down...");
        };

        try
        {
            AuthenticationMethod authMethod;
            // A non-empty password wins; the key file is used only when the password is null or
            // empty.
            if (!string.IsNullOrEmpty(config.Password))
            {
                authMethod = new PasswordAuthenticationMethod(config.User, config.Password);
                Console.WriteLine("Authenticating with password.");
            }
            else
            {
                // An empty or missing key path fails File.Exists and returns early; the finally
                // block still runs and finds no client to close.
                if (!File.Exists(config.KeyFile)) { Console.WriteLine($"Error: Key file not found at '{config.KeyFile}'"); return; }
                authMethod = new PrivateKeyAuthenticationMethod(config.User, new PrivateKeyFile(config.KeyFile));
                Console.WriteLine($"Authenticating with key file: {config.KeyFile}");
            }

            var connectionInfo = new ConnectionInfo(config.Host, config.Port, config.User, authMethod);
            sshClient = new SshClient(connectionInfo);

            Console.WriteLine($"Connecting to {config.Host}:{config.Port}...");
            // Pressing Ctrl+C during the connection cancels the attempt through the token.
            await sshClient.ConnectAsync(cancellationTokenSource.Token);

            if (!sshClient.IsConnected)
            {
                Console.WriteLine("Connection failed.");
                return;
            }

            Console.WriteLine("Connection successful!");

            foreach (var rule in config.PortForwards)
            {
                var ruleParts = rule.Split(':');
                // Rules are parsed only at this point: '8080:80' gives remote 8080 and local 80,
                // while '8080', 'a:80' or '1:2:3' are skipped without a message. A forward whose
                // Start throws goes to the general catch and ends the run.
                if (ruleParts.Length == 2 && uint.TryParse(ruleParts[0], out uint remotePort) && uint.TryParse(ruleParts[1], out uint localPort))
                {
                    var port = new ForwardedPortRemote(remotePort, "127.0.0.1", localPort);
                    sshClient.AddForwardedPort(port);
                    port.Start();
                    Console.WriteLine($"Forwarding remote (VPS) port {remotePort} to local port {localPort}. Tunnel is active.");
                }
            }

            Console.WriteLine("Application is running. Press Ctrl+C to disconnect and exit.");
            // A delay of -1 waits indefinitely and ends only when Ctrl+C cancels the token,
            // throwing an OperationCanceledException subtype that is caught below.
            await Task.Delay(-1, cancellationTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
            // Expected on Ctrl+C.
        }
        catch (Exception ex)
        {
            Console.WriteLine($"An error occurred: {ex.Message}");
        }
        finally
        {
            Console.WriteLine("Disconnecting SSH client...");
            // Runs on every exit path, including the early returns; the null-conditional calls
            // cover failures that happen before the client exists.
            sshClient?.Disconnect();
            sshClient?.Dispose();
            Console.WriteLine("Shutdown complete.");
        }
    }

    private static HeadlessConfig LoadConfig()
    {
        // A missing file is not an error; the caller then runs interactive setup or builds the
        // config from arguments alone.
        if (!File.Exists(ConfigFileName)) return null;
        try
        {
            string jsonString = File.ReadAllText(ConfigFileName);
            // Deserialize returns null for a file that holds the JSON literal null, which the
            // caller treats like a missing file.
            return JsonSerializer.Deserialize<HeadlessConfig>(jsonString);
        }
        catch (Exception ex)
        {
            // An unreadable file is reported but treated as absent, so with no arguments
            // interactive setup runs and SaveConfig replaces the file.
            Console.WriteLine($"Warning: Could not read or parse '{ConfigFileName}'. {ex.Message}");
            return null;
        }
    }

    private static void SaveConfig(HeadlessConfig config)
    {
        // Indented output keeps the file easy to edit by hand; any existing file is overwritten.
        var options = new JsonSerializerOptions { WriteIndented = true };
        string jsonString = JsonSerializer.Serialize(config, options);
        File.WriteAllText(ConfigFileName, jsonString);
    }

    private static void ParseArgumentsAndApply(HeadlessConfig config, string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            // Tokens that don't start with '--' are skipped. A key is matched case-insensitively
            // through ToLower and always consumes the next token as its value, even when the key
            // is unknown.
            if (args[i].StartsWith("--"))
            {
                var key = args[i].Substring(2).ToLower();
                // A trailing key with no value is ignored.
                if (i + 1 < args.Length)
                {
                    var value = args[++i];
                    switch (key)
                    {
                        case "host": config.Host = value; break;
                        // An unparseable port leaves the previous value in place.
                        case "port": if (int.TryParse(value, out int p)) config.Port = p; break;
                        case "user": config.User = value; break;
                        // Setting one credential clears the other, so whichever of --pass and
                        // --keyfile comes last is used.
                        case "pass": config.Password = value; config.KeyFile = null; break;
                        case "keyfile": config.KeyFile = value; config.Password = null; break;
                        case "forward":
                            // A rule that is already in the list is ignored entirely, including
                            // the clearing step below.
                            if (!config.PortForwards.Contains(value))
                            {
                                // After ++i, args[i - 3] is the key of the previous pair, so rules
                                // from the config file are dropped the first time --forward
                                // appears, and the list grows only while --forward pairs follow
                                // one another. Example: '--forward 8080:80 --forward 22:22' clears
                                // at i = 1 (i < 3), then at i = 3 finds args[0] == "--forward" and
                                // appends, keeping both rules.
                                if (i < 3 || args[i - 3] != "--forward") config.PortForwards.Clear();
                                config.PortForwards.Add(value);
                            }
                            break;
                    }
                }
            }
        }
    }

    private static bool IsConfigValid(HeadlessConfig config)
    {
        // Forward rules are not checked, so a config with no rules is valid and connects without
        // forwarding anything.
        return config != null && !string.IsNullOrEmpty(config.Host) && !string.IsNullOrEmpty(config.User) && (!string.IsNullOrEmpty(config.Password) || !string.IsNullOrEmpty(config.KeyFile));
    }

    private static HeadlessConfig CreateConfigInteractively()
    {
        var config = new HeadlessConfig();
        Console.Write("Enter SSH Host/IP: ");
        // ReadLine returns null at end of input, which leaves Host or User null, so the final
        // validation fails and null is returned.
        config.Host = Console.ReadLine();

        Console.Write("Enter SSH User: ");
        config.User = Console.ReadLine();

        Console.Write("Enter SSH Port (default 22): ");
        string portStr = Console.ReadLine();
        // Empty or non-numeric input falls back to 22; a number outside the port range is kept as
        // typed.
        config.Port = int.TryParse(portStr, out int parsedPort) ? parsedPort : 22;

        Console.Write("Authentication method (p for password, k for key file): ");
        // Any answer other than 'p' (in either case), including an empty line, selects the key
        // file.
        string authMethod = Console.ReadLine()?.ToLower();
        if (authMethod == "p")
        {
            Console.Write("Enter Password: ");
            config.Password = Console.ReadLine();
        }
        else
        {
            Console.Write("Enter path to private key file: ");
            config.KeyFile = Console.ReadLine();
        }

        Console.WriteLine("Enter port forwarding rules one by one (e.g., 8080:80). Press Enter on an empty line to finish.");
        while (true)
        {
            Console.Write("Forward rule: ");
            string rule = Console.ReadLine();
            // An empty line or end of input ends the list; rules are stored as typed and parsed
            // only when connecting.
            if (string.IsNullOrEmpty(rule)) break;
            config.PortForwards.Add(rule);
        }

        // A null result tells RunHeadless that setup was cancelled.
        return IsConfigValid(config) ? config : null;
    }

    private static void PrintHeadlessUsage()
    {
        Console.WriteLine("\nUsage: CgnatBypassTool [arguments]");
        Console.WriteLine("If no arguments are provided and no config file exists, interactive setup will run.");
        Console.WriteLine("Arguments override settings from config file.");
        Console.WriteLine("  --host <host>            SSH server host or IP.");
        Console.WriteLine("  --user <user>            SSH username.");
        Console.WriteLine("  --port <port>            (Optional) SSH port, defaults to 22.");
        Console.WriteLine("  --pass <password>        SSH password (overrides key file).");
        Console.WriteLine("  --keyfile <path>         Path to SSH private key file.");
        Console.WriteLine("  --forward <vps_port>:<local_port>  Port forwarding rule. Can be used multiple times.");
    }
}
