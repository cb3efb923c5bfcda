/*
 * Serves as the entry point of a setup program that runs in one of two modes. With "--worker" and
 * four or five arguments it installs or removes the application under a machine-wide mutex and
 * streams JSON progress lines to a named pipe. Otherwise it parses interface options and runs a
 * WPF SetupWindow. Argument parsing fills the static UpdateTarget, ParentIdentity and Portable
 * fields, which WaitForParent reads later, so that method only works after Main has set them.
 * DisplayLayout computes a window scale factor, and Waves paints two translucent wave shapes as a
 * background.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace IxteTix.Setup {
    /// <summary>
    /// Each message is serialized as one JSON line. Progress messages carry Percent and Step, and
    /// the final message has Step "success", or "error" together with Error.
    /// </summary>
    public sealed class WorkerMessage { public int Percent { get; set; } public string Step { get; set; } public string Error { get; set; } }
    static class Program {
        public static string Exe { get { return System.Reflection.Assembly.GetExecutingAssembly().Location; } }
        /// <summary>
        /// Set only by --update-from, to the result of InstallEngine.Destination on the decoded
        /// path. While it is null, IsUpdate is false.
        /// </summary>
        public static string UpdateTarget;
        /// <summary>
        /// Expected in the form "pid:starttime". WaitForParent parses and checks it.
        /// </summary>
        public static string ParentIdentity;
        public static bool IsUpdate { get { return UpdateTarget != null; } }
        /// <summary>
        /// Set by the worker's "portable" operation or by --portable-update.
        /// </summary>
        public static bool Portable;
        [STAThread]
        static int Main(string[] args) {
            try {
                AppContext.SetSwitch("Switch.System.Windows.DoNotScaleForDpiChanges", false);
                AppContext.SetSwitch("Switch.System.Windows.DoNotUsePresentationDpiCapabilityTier2OrGreater", false);
                // Worker arguments are the pipe name, the encoded destination, the operation, and
                // optionally an encoded external package or "-".
                if (args.Length == 4 || args.Length == 5) {
                    if (args[0] == "--worker") {
                        // The operation is validated before any static state is set.
                        if (args[3] != "remove" && args[3] != "install" && args[3] != "install-desktop" && args[3] != "portable") throw new InvalidDataException("Invalid worker operation.");
                        Portable = args[3] == "portable";
                        if (Distribution.PerUser && Portable) throw new InvalidDataException("Testing editions require a per-user installation.");
                        // "-" means no external package is given. Per-user distributions reject
                        // any real value here.
                        if (args.Length == 5 && args[4] != "-") {
                            if (Distribution.PerUser) throw new InvalidDataException("Use the closed beta installer.");
                            Package.External = new ClientPackage(Package.Decode(args[4]));
                        }
                        // "install-desktop" runs a normal install with the desktop flag set. Only
                        // "remove" selects uninstall.
                        return Worker(args[1], Package.Decode(args[2]), args[3] == "remove", args[3] == "install-desktop");
                    }
                }
                // Each option that takes a value consumes the next argument through ++i. A
                // trailing option with no value is ignored, and a later occurrence overrides an
                // earlier one.
                bool uninstall = Array.IndexOf(args, "--uninstall") >= 0; string root = null; string preview = null;
                string language = Package.SystemLanguage();
                for (int i = 0; i < args.Length; i++) {
                    // The language is always normalized to either "zh-CN" or "en".
                    if (args[i] == "--lang" && i + 1 < args.Length) language = Package.Chinese(args[++i]) ? "zh-CN" : "en";
                    else if (args[i] == "--preview" && i + 1 < args.Length) preview = args[++i];
                    else if (args[i] == "--uninstall-from" && i + 1 < args.Length) { root = Package.Decode(args[++i]); uninstall = true; }
                    else if (args[i] == "--update-from" && i + 1 < args.Length) root = UpdateTarget = InstallEngine.Destination(Package.Decode(args[++i]));
                    else if (args[i] == "--wait-parent" && i + 1 < args.Length) ParentIdentity = args[++i];
                    else if (args[i] == "--portable-update") Portable = true;
                }
                // Repeats the worker-path check for the interface path, where Portable comes from
                // --portable-update.
                if (Distribution.PerUser && Portable) throw new InvalidDataException("Testing editions require a per-user installation.");
                // The temp copy, named uniquely with a GUID, is started with --uninstall-from
                // pointing at this executable's folder. That second run takes the root != null
                // branch and opens the window, while this process returns 0 at once.
                if (uninstall && root == null) { var copy = Path.Combine(Path.GetTempPath(), "IxteTix-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe"); File.Copy(Exe, copy); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(copy, "--uninstall-from " + Package.Encode(Path.GetDirectoryName(Exe)) + " --lang " + language) { UseShellExecute = true, WorkingDirectory = Path.GetTempPath() }); return 0; }
                var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose };
                // Setting Handled keeps the application running after the generic error box is
                // shown.
                app.DispatcherUnhandledException += delegate(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) { System.Windows.MessageBox.Show(Package.Chinese(language) ? "无法完成操作，请关闭后重试。" : "The operation could not be completed. Please close and try again.", "IxteTix", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); e.Handled = true; };
                return app.Run(new SetupWindow(language, uninstall, root, preview));
            } catch (Exception ex) { System.Windows.MessageBox.Show((Package.Chinese(Package.SystemLanguage()) ? "无法启动 IxteTix 安装程序。\n" : "IxteTix Setup could not start.\n") + ex.Message, "IxteTix", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); return 1; }
        }
        /// <summary>
        /// Connect and writer setup sit outside the inner try. A connection failure, such as the
        /// 30-second timeout, therefore reaches Main's catch rather than the pipe.
        /// </summary>
        static int Worker(string pipe, string destination, bool remove, bool desktop) {
            using (var client = new NamedPipeClientStream(".", pipe, PipeDirection.Out)) {
                client.Connect(30000);
                // UTF-8 is written without a BOM, and AutoFlush lets the reader see each line as
                // soon as it is sent.
                using (var writer = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true }) {
                    Action<WorkerMessage> send = delegate(WorkerMessage m) { writer.WriteLine(Package.Json.Serialize(m)); };
                    try {
                        bool created;
                        // The mutex is requested as initially owned. If created is false, the
                        // exception is thrown before the try/finally, so ReleaseMutex is never
                        // called on a mutex this process does not own.
                        using (var mutex = new Mutex(true, @"Global\IxteTix.Setup.Transaction", out created)) {
                            if (!created) throw new IOException("Another IxteTix installation is in progress.");
                            // The payload and uninstaller are passed as factories, so the engine
                            // decides when to open the resources.
                            try { IIntegration integration = Portable ? (IIntegration)new PortableIntegration() : Integration.Machine(desktop); var engine = new InstallEngine(integration, Portable); Action<int, string> progress = delegate(int percent, string step) { send(new WorkerMessage { Percent = percent, Step = step }); }; if (remove) engine.Uninstall(destination, progress); else engine.Install(destination, Package.Manifest(), delegate { return Package.Resource("payload.zip"); }, delegate { return Package.Resource("uninstall.exe"); }, progress); }
                            finally { mutex.ReleaseMutex(); }
                        }
                        // "success" is sent only after the mutex is released. Any exception
                        // instead produces a single "error" message and exit code 1.
                        send(new WorkerMessage { Percent = 100, Step = "success" }); return 0;
                    } catch (Exception ex) { send(new WorkerMessage { Step = "error", Error = ex.Message }); return 1; }
                }
            }
        }
        /// <summary>
        /// Does nothing unless an update is running. It checks the install marker's channel and the
        /// parent identity, waits up to 120 seconds for the parent to exit, then polls every 200 ms
        /// for up to 10 seconds until no process from the target's IxteTix.exe remains.
        /// </summary>
        public static void WaitForParent() {
            if (!IsUpdate) return;
            if (InstallEngine.SteamDirectory(UpdateTarget)) throw new InvalidDataException("This installation is managed by Steam.");
            var metaPath = Path.Combine(UpdateTarget, InstallEngine.MarkerName);
            using (var metaSource = File.OpenRead(metaPath)) if (UpdateTrust.InstalledMetadata(UpdateTrust.ReadSmall(metaSource, UpdateTrust.MaxManifest)).Channel != "website") throw new InvalidDataException("This installer cannot update another edition.");
            // A null ParentIdentity becomes "", which splits into one part and is rejected as
            // invalid.
            var parts = (ParentIdentity ?? "").Split(new[] { ':' });
            int parentId; long started;
            if (parts.Length != 2 || !int.TryParse(parts[0], out parentId) || parentId <= 0 || !long.TryParse(parts[1], out started)) throw new InvalidDataException("Invalid update parent.");
            System.Diagnostics.Process process = null;
            // GetProcessById throws ArgumentException when no such process exists, and that case
            // is treated as the parent having already exited.
            try { process = System.Diagnostics.Process.GetProcessById(parentId); } catch (ArgumentException) {}
            if (process != null) using (process) if (!process.HasExited) {
                // The start time is compared as UTC FILETIME ticks against the passed value, and
                // the executable path is matched case-insensitively.
                if (process.StartTime.ToFileTimeUtc() != started || !string.Equals(process.MainModule.FileName, Path.Combine(UpdateTarget, "IxteTix.exe"), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid update parent.");
                if (!process.WaitForExit(120000)) throw new IOException("The running application did not exit.");
            }
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (true) {
                bool running = false;
                // Processes that cannot be inspected, or that exit during the check, are skipped
                // rather than counted as running.
                foreach (var other in System.Diagnostics.Process.GetProcessesByName("IxteTix")) using (other) { try { if (!other.HasExited && string.Equals(other.MainModule.FileName, Path.Combine(UpdateTarget, "IxteTix.exe"), StringComparison.OrdinalIgnoreCase)) running = true; } catch (System.ComponentModel.Win32Exception) {} catch (InvalidOperationException) {} }
                if (!running) return;
                if (DateTime.UtcNow > deadline) throw new IOException("The running application did not exit.");
                Thread.Sleep(200);
            }
        }
    }
    public static class DisplayLayout {
        /// <summary>
        /// The dpi value is turned into a factor of 96, with values below 1 treated as 1, and a
        /// 32-unit margin is scaled by that factor. Example: an 800x600 window in 1280x720
        /// available at dpi 144 gives a factor of 1.5, then min((1280-48)/1200, (720-48)/900) ≈
        /// 0.747. The result is clamped to the range 0.01–1, so the window is never enlarged.
        /// </summary>
        public static double Scale(double width, double height, double availableWidth, double availableHeight, double dpi) {
            dpi = Math.Max(1, dpi) / 96.0;
            return Math.Min(1.0, Math.Max(0.01, Math.Min((availableWidth - 32 * dpi) / (width * dpi), (availableHeight - 32 * dpi) / (height * dpi))));
        }
    }
    sealed class Waves : System.Windows.FrameworkElement {
        protected override void OnRender(System.Windows.Media.DrawingContext dc) {
            var w = ActualWidth; var h = ActualHeight;
            // Both layers use the same teal with alpha 28 and 20. The start and end fractions set
            // the wave height at the left and right edges.
            Draw(dc, w, h, .64, .58, System.Windows.Media.Color.FromArgb(28, 55, 183, 167));
            Draw(dc, w, h, .82, .81, System.Windows.Media.Color.FromArgb(20, 55, 183, 167));
        }
        static void Draw(System.Windows.Media.DrawingContext dc, double w, double h, double start, double end, System.Windows.Media.Color color) {
            var geometry = new System.Windows.Media.StreamGeometry();
            // The closed figure runs from the left edge at start·h through two cubic Béziers that
            // meet at (0.56w, 0.98h), ending at the right edge at end·h. It then runs down to both
            // bottom corners. A control point at 1.38h lies below the element, which pulls the
            // first curve downward.
            using (var g = geometry.Open()) { g.BeginFigure(new System.Windows.Point(0, h * start), true, true); g.BezierTo(new System.Windows.Point(w * .26, h * (start + .09)), new System.Windows.Point(w * .30, h * 1.38), new System.Windows.Point(w * .56, h * .98), true, false); g.BezierTo(new System.Windows.Point(w * .79, h * .84), new System.Windows.Point(w * .83, h * (end + .08)), new System.Windows.Point(w, h * end), true, false); g.LineTo(new System.Windows.Point(w, h), true, false); g.LineTo(new System.Windows.Point(0, h), true, false); }
            // Freezing makes the geometry immutable before it is drawn.
            geometry.Freeze();
            dc.DrawGeometry(new System.Windows.Media.SolidColorBrush(color), null, geometry);
        }
    }
}
