[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The jobs of ../shared/NOTES.md through AgentForm and Main as the program builds them, run as root
/// under Xvfb with stubs/ on PATH; each test removes the files it wrote under the program's folder.
/// </summary>
public sealed class AgentFormTests : IDisposable {
    const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
    static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PortGuard");
    System.Diagnostics.Process console;
    public AgentFormTests() => Directory.CreateDirectory(Path.Combine(Root, "private"));
    public void Dispose() {
        if (console != null) { console.Kill(); console.WaitForExit(); }
        foreach (var name in new[] { "agent.json", "agent-status.json", "private/contract.json" }) File.Delete(Path.Combine(Root, name));
    }
    static void Write(string name, string text) => File.WriteAllText(Path.Combine(Root, name), text);
    static T Field<T>(AgentForm form, string name) => (T)typeof(AgentForm).GetField(name, Private).GetValue(form);
    static void Pump(Func<bool> done) { for (var until = DateTime.Now.AddSeconds(20); !done() && DateTime.Now < until; Thread.Sleep(10)) Application.DoEvents(); }
    /// <summary>Runs Save, as the button's click does, with the given address and box, and returns the message shown.</summary>
    static string Save(AgentForm form, string address, bool http) {
        Field<TextBox>(form, "url").Text = address; Field<CheckBox>(form, "http").Checked = http;
        var save = (Task)typeof(AgentForm).GetMethod("Save", Private).Invoke(form, null);
        Pump(() => save.IsCompleted);
        return Field<Label>(form, "message").Text;
    }
    static int FreePort() { var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0); listener.Start(); var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port; }
    /// <summary>Starts the Console stand-in on a free port with the given identity and returns its origin.</summary>
    string StartConsole(string id) {
        var port = FreePort();
        console = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("console", $"{port} {id}") { UseShellExecute = false });
        Pump(() => { try { using var client = new System.Net.Sockets.TcpClient("127.0.0.1", port); return true; } catch { return false; } });
        return $"http://127.0.0.1:{port}";
    }

    [Fact]
    public void StatusPanelShowsFileValuesAndWaitsOnMalformedFile() {
        Write("agent-status.json", """{"state": "connected", "agent_id": 42, "policy": {"usb": "block"}}""");
        using var form = new AgentForm(true);
        var status = Field<Label>(form, "status");
        Assert.Contains("Connection: connected\nInstallation UUID: —\nAgent ID: 42\n", status.Text);
        Assert.Contains("USB policy: {\"usb\": \"block\"}\n", status.Text);
        // The five-second timer reads the file again.
        Write("agent-status.json", "{");
        typeof(System.Windows.Forms.Timer).GetMethod("OnTick", Private).Invoke(Field<System.Windows.Forms.Timer>(form, "timer"), new object[] { EventArgs.Empty });
        Assert.StartsWith("Waiting for the PortGuardAgent service.", status.Text);
    }

    [Fact]
    public void AgentJsonPrefillsAddressAndHttpBox() {
        Write("agent.json", """{"ServerUrl": "http://console.example.com", "AllowInsecureHttp": true}""");
        using (var form = new AgentForm(true)) { Assert.Equal("http://console.example.com", Field<TextBox>(form, "url").Text); Assert.True(Field<CheckBox>(form, "http").Checked); }
        Write("agent.json", """{"ServerUrl": "https://console.example.com"}""");
        using (var form = new AgentForm(true)) { Assert.Equal("https://console.example.com", Field<TextBox>(form, "url").Text); Assert.False(Field<CheckBox>(form, "http").Checked); }
        Write("agent.json", "not json");
        using (var form = new AgentForm(true)) { Assert.Equal("", Field<TextBox>(form, "url").Text); Assert.False(Field<CheckBox>(form, "http").Checked); }
    }

    [Fact]
    public void SaveRefusesAnythingButAnAllowedOrigin() {
        using var form = new AgentForm(true);
        Assert.Equal("Use the Console origin only, with no path, query, or credentials.", Save(form, "https://console.example.com/agents", false));
        Assert.Equal("Use the Console origin only, with no path, query, or credentials.", Save(form, "https://admin:secret@console.example.com", false));
        Assert.Equal("Enable HTTP explicitly for a trusted network.", Save(form, "http://127.0.0.1:1", false));
        Assert.False(File.Exists(Path.Combine(Root, "agent.json")));
    }

    [Fact]
    public void SaveWritesAgentJsonThenRestartsTheService() {
        var log = Path.GetTempFileName(); Environment.SetEnvironmentVariable("SC_LOG", log);
        try {
            using var form = new AgentForm(true);
            Assert.Equal("Address saved. Check connection status; approve new endpoints from Console.", Save(form, "http://127.0.0.1:8099", true));
            Assert.Equal("""{"ServerUrl":"http://127.0.0.1:8099","AllowInsecureHttp":true}""", File.ReadAllText(Path.Combine(Root, "agent.json")));
            Assert.Empty(Directory.GetFiles(Root, "*.tmp"));
            Assert.Equal(new[] { "stop PortGuardAgent", "start PortGuardAgent" }, File.ReadAllLines(log));
            // A service that takes five seconds to stop refuses the first start; it is started on the next try.
            Environment.SetEnvironmentVariable("SC_STOP_SECONDS", "5"); File.WriteAllText(log, "");
            Assert.Equal("Address saved. Check connection status; approve new endpoints from Console.", Save(form, "http://127.0.0.1:8099", true));
            Assert.Equal(new[] { "stop PortGuardAgent", "start PortGuardAgent", "start PortGuardAgent" }, File.ReadAllLines(log));
        } finally { Environment.SetEnvironmentVariable("SC_LOG", null); Environment.SetEnvironmentVariable("SC_STOP_SECONDS", null); File.Delete(log); }
    }

    [Fact]
    public void PinnedConsoleMustAnswerTheSameIdentity() {
        var origin = StartConsole("console-a");
        using var form = new AgentForm(true);
        Write("private/contract.json", """{"console_instance_id": "console-a"}""");
        Assert.Equal("Address saved. Check connection status; approve new endpoints from Console.", Save(form, origin, true));
        Assert.Equal(origin, System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(Root, "agent.json"))).RootElement.GetProperty("ServerUrl").GetString());
        Write("agent.json", """{"ServerUrl": "https://console.example.com"}""");
        Write("private/contract.json", """{"console_instance_id": "console-b"}""");
        Assert.Equal("This address belongs to a different Console. Existing identity was preserved.", Save(form, origin, true));
        Assert.Equal("""{"ServerUrl": "https://console.example.com"}""", File.ReadAllText(Path.Combine(Root, "agent.json")));
    }

    [Fact]
    public void UnreachableConsoleShowsTheExceptionTypeAndWritesNothing() {
        Write("private/contract.json", """{"console_instance_id": "console-a"}""");
        using var form = new AgentForm(true);
        Assert.Equal("Cannot save or verify the Console address: HttpRequestException", Save(form, $"http://127.0.0.1:{FreePort()}", true));
        Assert.False(File.Exists(Path.Combine(Root, "agent.json")));
    }

    /// <summary>Shows the form and returns once its Shown handlers, the form's own first, have run.</summary>
    static void Show(AgentForm form) { var shown = false; form.Shown += (_, _) => shown = true; form.Show(); Pump(() => shown); Assert.True(shown); }

    [Fact]
    public void TrayFormHidesWhenFirstShownButConfigureFormStays() {
        using var tray = new AgentForm(false); Show(tray);
        Assert.False(tray.Visible);
        Assert.Equal("PortGuard Agent", Field<NotifyIcon>(tray, "tray").Text);
        using var configure = new AgentForm(true); Show(configure);
        Assert.True(configure.Visible);
    }

    [Fact]
    public void UserCloseHidesAndAgentStatusShowsAgain() {
        using var form = new AgentForm(true); Show(form);
        form.Close(); Application.DoEvents();
        Assert.False(form.Visible); Assert.False(form.IsDisposed);
        Field<NotifyIcon>(form, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == "Agent status").PerformClick();
        Assert.True(form.Visible);
    }

    /// <summary>Runs Main as a second launch would, and says whether it returned within five seconds.</summary>
    static bool Returns(params string[] args) => Task.Run(() => typeof(PortGuardAgentTray).GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { args })).Wait(5000);

    [Fact]
    public void SecondLaunchExitsAndSignalsTheRunningInstanceOnlyWithShow() {
        var name = "Local\\PortGuardTray-" + Environment.UserName;
        using var running = new Mutex(true, name, out _);
        using var show = new EventWaitHandle(false, EventResetMode.AutoReset, name + "-show");
        Assert.True(Returns()); Assert.False(show.WaitOne(0));
        Assert.True(Returns("--show")); Assert.True(show.WaitOne(0));
    }
}
