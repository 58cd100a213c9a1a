/// <summary>
/// Runs one tray instance per Windows user, plus a separate one started with --configure, showing
/// the agent service's status from a JSON file refreshed every five seconds. A later launch with
/// --show signals the running instance through a named event, which a half-second timer polls to
/// bring the form forward. Saving checks the address, verifies any paired console identity over
/// HTTP, replaces agent.json through a temporary file and restarts the service with sc.exe.
/// Non-administrators relaunch elevated with --configure instead.
/// </summary>
static class PortGuardAgentTray {
    [STAThread]
    static void Main(string[] args) {
        // The user's SID (the user's name where the runtime has no SID, as Mono has none) scopes
        // the instance to that user, and the "-configure" suffix gives the elevated relaunch its
        // own mutex so it can start while the ordinary tray holds the plain name.
        string user; try { user = System.Security.Principal.WindowsIdentity.GetCurrent().User.Value; } catch (NotImplementedException) { user = Environment.UserName; }
        var name = "Local\\PortGuardTray-" + user + (args.Contains("--configure") ? "-configure" : "");
        using var mutex = new Mutex(true, name, out var created);
        using var show = new EventWaitHandle(false, EventResetMode.AutoReset, name + "-show");
        // Another process already owns the mutex, so this one exits, first setting the shared
        // auto-reset event if --show was passed.
        if (!created) { if (args.Contains("--show")) show.Set(); return; }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        using var form = new AgentForm(args.Contains("--configure") || args.Contains("--show"));
        using var poll = new System.Windows.Forms.Timer { Interval = 500 };
        // WaitOne(0) never blocks the UI thread, and because the event is auto-reset each Set
        // brings the form forward once.
        poll.Tick += (_, _) => { if (show.WaitOne(0)) { form.Show(); form.WindowState = FormWindowState.Normal; form.Activate(); } };
        poll.Start();
        Application.Run(form);
    }
}
sealed class AgentForm : Form {
    readonly NotifyIcon tray; readonly bool admin;
    /// <summary>
    /// Holds agent.json, agent-status.json and private\contract.json under the common application
    /// data folder.
    /// </summary>
    readonly string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PortGuard");
    readonly TextBox url = new() { Dock = DockStyle.Top, PlaceholderText = "http://IP-CONSOLE or https://console.example.com" };
    readonly CheckBox http = new() { Text = "Allow HTTP on a trusted network (traffic is not encrypted)", AutoSize = true };
    readonly Label status = new() { AutoSize = false, Height = 190, Dock = DockStyle.Top };
    readonly Label message = new() { AutoSize = false, Height = 60, Dock = DockStyle.Top };
    readonly Button save = new() { Text = "Save Console address", AutoSize = true };
    readonly System.Windows.Forms.Timer timer = new() { Interval = 5000 };
    public AgentForm(bool configure) {
        Text = "PortGuard Agent"; Width = 680; Height = 440; MinimumSize = new(600, 420); StartPosition = FormStartPosition.CenterScreen;
        // Computed once; it decides whether Save writes the settings itself or relaunches the
        // program elevated.
        admin = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 7 };
        panel.Controls.Add(new Label { Text = "Console address", AutoSize = true }); panel.Controls.Add(url); panel.Controls.Add(http); panel.Controls.Add(save); panel.Controls.Add(message); panel.Controls.Add(status); Controls.Add(panel);
        save.Click += async (_, _) => await Save(); if (!admin) save.Text = "Configure as administrator";
        var menu = new ContextMenuStrip(); menu.Items.Add("Agent status", null, (_, _) => { Show(); WindowState = FormWindowState.Normal; Activate(); }); menu.Items.Add("Exit tray", null, (_, _) => { tray.Visible = false; Application.Exit(); });
        tray = new NotifyIcon { Icon = Icon ?? SystemIcons.Shield, Text = "PortGuard Agent", Visible = true, ContextMenuStrip = menu }; tray.DoubleClick += (_, _) => { Show(); Activate(); };
        // A user close only hides the form to the tray, so the application ends through "Exit
        // tray" or a non-user close reason.
        FormClosing += (_, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
        timer.Tick += (_, _) => RefreshStatus(); timer.Start();
        // A missing or malformed agent.json leaves the fields empty, and an absent
        // AllowInsecureHttp leaves HTTP unchecked.
        try { using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "agent.json"))); url.Text = doc.RootElement.GetProperty("ServerUrl").GetString(); http.Checked = doc.RootElement.TryGetProperty("AllowInsecureHttp", out var insecure) && insecure.GetBoolean(); } catch { }
        RefreshStatus();
        // Without --configure or --show the form hides as soon as it is first shown, leaving only
        // the tray icon.
        if (!configure) Shown += (_, _) => Hide();
    }
    void RefreshStatus() {
        try {
            // Any failure to read or parse the status file shows the waiting text instead.
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "agent-status.json")));
            var properties = doc.RootElement;
            // Missing keys show a dash, and non-string values appear as their raw JSON text.
            string Value(string key) => properties.TryGetProperty(key, out var item) ? item.ToString() : "—";
            status.Text = $"Connection: {Value("state")}\nInstallation UUID: {Value("installation_id")}\nAgent ID: {Value("agent_id")}\nLast accepted heartbeat: {Value("last_heartbeat_at")}\nUSB policy: {Value("policy")}\nVersion: {Value("version")}\nDiagnostic: {Value("error")}\n\nNew endpoints require approval in Console → Endpoints → Connected agents.";
        } catch { status.Text = "Waiting for the PortGuardAgent service. Configure the Console address or check the service in services.msc."; }
    }
    async Task Save() {
        if (!admin) {
            // The "runas" verb asks for elevation; if it is declined, Start throws and only the
            // message changes, and nothing is saved here either way.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath, "--configure") { UseShellExecute = true, Verb = "runas" }); } catch { message.Text = "Administrator access was not granted."; }
            return;
        }
        // Keeps a second save from starting during the awaits; the finally block re-enables it.
        save.Enabled = false;
        try {
            if (!Uri.TryCreate(url.Text.Trim(), UriKind.Absolute, out var target) || target.Scheme is not ("https" or "http") || target.AbsolutePath != "/" || target.Query != "" || target.Fragment != "" || target.UserInfo != "") throw new InvalidDataException("Use the Console origin only, with no path, query, or credentials.");
            if (target.Scheme == "http" && !http.Checked) throw new InvalidDataException("Enable HTTP explicitly for a trusted network.");
            var contractPath = Path.Combine(root, "private", "contract.json");
            // Without a contract file or a string console_instance_id, any valid address is
            // accepted.
            if (File.Exists(contractPath)) {
                using var contract = System.Text.Json.JsonDocument.Parse(File.ReadAllText(contractPath));
                if (contract.RootElement.TryGetProperty("console_instance_id", out var pinned) && pinned.ValueKind == System.Text.Json.JsonValueKind.String) {
                    // With redirects off, a 3xx answer fails EnsureSuccessStatusCode instead of
                    // being followed to another host.
                    using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };
                    // The leading slash makes the path replace any path on target, leaving only
                    // its origin.
                    using var response = await client.GetAsync(new Uri(target, "/api/agent/v1/protocol")); response.EnsureSuccessStatusCode();
                    using var body = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                    // A response without console_instance_id throws a non-InvalidDataException, so
                    // only its type name is shown.
                    if (body.RootElement.GetProperty("console_instance_id").GetString() != pinned.GetString()) throw new InvalidDataException("This address belongs to a different Console. Existing identity was preserved.");
                }
            }
            // The temporary file sits beside agent.json, so the move below replaces it within the
            // same folder.
            var path = Path.Combine(root, "agent.json"); var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllTextAsync(temporary, System.Text.Json.JsonSerializer.Serialize(new { ServerUrl = target.GetLeftPart(UriPartial.Authority), AllowInsecureHttp = http.Checked }));
            // Overwrite is true; the service is then stopped and started by swapping the first
            // sc.exe argument.
            File.Move(temporary, path, true);
            // Restart only after atomically replacing agent.json.
            var startInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe")) { UseShellExecute = false, CreateNoWindow = true }; startInfo.ArgumentList.Add("stop"); startInfo.ArgumentList.Add("PortGuardAgent"); using var stop = System.Diagnostics.Process.Start(startInfo); if (stop != null) await stop.WaitForExitAsync(); startInfo.ArgumentList[0] = "start";
            // sc.exe stop only asks the service to stop, and start fails while it is still running,
            // so start is tried every three seconds for up to thirty until sc.exe reports success.
            var started = -1; for (var attempt = 0; attempt < 10 && started != 0; attempt++) { await Task.Delay(3000); using var start = System.Diagnostics.Process.Start(startInfo); await start.WaitForExitAsync(); started = start.ExitCode; }
            message.Text = started == 0 ? "Address saved. Check connection status; approve new endpoints from Console." : "Address saved, but the PortGuardAgent service did not start (sc.exe exit code " + started + ").";
        } catch (Exception exception) { message.Text = exception is InvalidDataException ? exception.Message : "Cannot save or verify the Console address: " + exception.GetType().Name; }
        finally { save.Enabled = true; RefreshStatus(); }
    }
    /// <summary>
    /// Disposing the NotifyIcon takes the icon out of the notification area along with the status
    /// timer.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) { timer.Dispose(); tray.Dispose(); } base.Dispose(disposing); }
}
