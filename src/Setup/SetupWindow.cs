/*
 * The setup window, built in code: install, update, uninstall and the preview of each page, in
 * English or Chinese. It fetches the signed release, downloads the client package and hands the
 * file work to the worker, an elevated copy of this program that reports over a named pipe.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace IxteTix.Setup {
    /// <summary>
    /// The window is a single fixed 640 by 400 design grid that is scaled as a whole to fit the
    /// screen. Its content slot shows one page at a time, and Open swaps that page. Every page is
    /// built in code, and every label is picked between English and Chinese from the chinese flag
    /// when the page is built.
    /// </summary>
    sealed class SetupWindow : Window {
        const double DesignWidth = 640, DesignHeight = 400;
        /// <summary>
        /// Previews show this folder, and the constructor also uses it as root, so a preview never
        /// displays a real path.
        /// </summary>
        const string Sample = @"C:\Program Files\IxteTix";
        /// <summary>
        /// root is the folder that an update or uninstall works on and that the uninstall page
        /// names; it is fixed in the constructor.
        /// </summary>
        readonly bool chinese, previewing; readonly string root;
        readonly Grid design = new Grid { Width = DesignWidth, Height = DesignHeight };
        readonly ContentControl page = new ContentControl { Margin = new Thickness(40, 32, 40, 28) };
        readonly TextBox folder = new TextBox { Padding = new Thickness(4), VerticalContentAlignment = VerticalAlignment.Center };
        readonly CheckBox desktop = new CheckBox { IsChecked = true, Margin = new Thickness(0, 12, 0, 0) };
        /// <summary>
        /// summary holds the version and size line, message holds install errors in red, and
        /// progressTitle and step label the progress page; all four are reused across attempts.
        /// </summary>
        readonly TextBlock summary = Text("", 13), message = Text("", 13), progressTitle = Text("", 22), step = Text("", 13);
        readonly ProgressBar bar = new ProgressBar { Height = 10, Maximum = 100, Margin = new Thickness(0, 24, 0, 8) };
        readonly Button install, cancel;
        readonly UIElement installPage, progressPage;
        /// <summary>
        /// release is set by Fetch, or by an update inside Deliver, and is read when the client
        /// package is downloaded. busy blocks closing while Deliver runs. cancelled is volatile
        /// because the UI thread sets it while the download on a pool thread polls it.
        /// </summary>
        ReleaseInfo release; PackageManifest manifest; bool busy; volatile bool cancelled;

        public SetupWindow(string language, bool uninstall, string root, string preview) {
            // A non-null preview name switches the window into preview mode, whatever the other
            // arguments say.
            chinese = Package.Chinese(language); previewing = preview != null; this.root = previewing ? Sample : root;
            Title = "IxteTix"; Background = Brushes.White; ResizeMode = ResizeMode.CanMinimize;
            SizeToContent = SizeToContent.WidthAndHeight; WindowStartupLocation = WindowStartupLocation.CenterScreen;
            design.Children.Add(new Waves()); design.Children.Add(page); Content = design;
            // Fit runs once with the current DPI and again on every DpiChanged, so the design is
            // rescaled when the window moves to a monitor with another scale.
            Fit(VisualTreeHelper.GetDpi(this));
            DpiChanged += delegate(object sender, DpiChangedEventArgs e) { Fit(e.NewDpi); };
            // Closing is refused while Deliver is between showing the progress page and routing
            // its outcome.
            Closing += delegate(object sender, CancelEventArgs e) { e.Cancel = busy; };
            message.Foreground = Brushes.Firebrick;
            desktop.Content = chinese ? "创建桌面快捷方式" : "Create a desktop shortcut";
            install = Command(chinese ? "安装" : "Install", delegate { Install(); });
            // Install stays disabled until Fetch has a manifest to size and install from.
            install.IsEnabled = false;
            // Cancel only raises the flag that the download polls. The button then disables
            // itself, so a second press does nothing.
            cancel = Command(chinese ? "取消" : "Cancel", delegate { cancelled = true; cancel.IsEnabled = false; });
            var browse = Command(chinese ? "浏览…" : "Browse…", delegate {
                // The picker gets the window handle as owner and the current text as its start. A
                // null result leaves the folder text unchanged.
                string chosen = FolderPicker.Show(new WindowInteropHelper(this).Handle, folder.Text, chinese);
                if (chosen != null) folder.Text = chosen;
            });
            browse.Margin = new Thickness(8, 0, 0, 0);
            // Browse is docked right before the text box is added, so the text box, as the last
            // child, fills the rest of the row.
            var row = new DockPanel(); DockPanel.SetDock(browse, Dock.Right); row.Children.Add(browse); row.Children.Add(folder);
            installPage = Stack(Text(chinese ? "安装 IxteTix" : "Install IxteTix", 22), summary,
                Text(chinese ? "安装位置" : "Installation folder", 13), row, desktop, message, Buttons(install));
            progressPage = Stack(progressTitle, bar, step, Buttons(cancel));
            // Every edit of the folder recomputes the size line, because InstalledBytes takes the
            // folder as an argument.
            folder.TextChanged += delegate { Summarize(); };
            // Modes are checked in order: preview, then update, then uninstall, then install. An
            // update starts on Loaded with no back callback, so its failures go to the error page.
            if (previewing) Preview(preview);
            else if (Program.IsUpdate) Loaded += delegate { Deliver(chinese ? "正在更新 IxteTix" : "Updating IxteTix", root, null, null); };
            else if (uninstall) Open(UninstallPage(null));
            else {
                // The default folder is the directory Integration reports as already installed.
                // Without one, it is IxteTix under Programs in local application data for per-user
                // builds, or under Program Files otherwise.
                folder.Text = Integration.InstalledDirectory() ?? Path.Combine(Distribution.PerUser
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs")
                    : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "IxteTix");
                // Fetch waits for Loaded, so the install page is on screen while the release is
                // checked.
                Open(installPage); Loaded += delegate { Fetch(); };
            }
        }

        void Fit(DpiScale dpi) {
            Rect area = SystemParameters.WorkArea;
            // The work area is multiplied by the DPI scale before it is passed in. For example,
            // the engine tests expect 640 by 400 on a 1920 by 600 area at 144 dpi to scale by (600
            // − 48) / 600.
            double scale = DisplayLayout.Scale(DesignWidth, DesignHeight, area.Width * dpi.DpiScaleX, area.Height * dpi.DpiScaleY, dpi.PixelsPerInchX);
            // A LayoutTransform, unlike a render transform, changes the measured size, so the
            // SizeToContent window shrinks along with the design.
            design.LayoutTransform = new ScaleTransform(scale, scale);
        }

        static TextBlock Text(string text, double size) {
            return new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        }
        // A preview runs nothing, so its buttons do nothing.
        Button Command(string text, RoutedEventHandler click) {
            var button = new Button { Content = text, MinWidth = 96, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0) };
            if (!previewing) button.Click += click;
            return button;
        }
        static StackPanel Stack(params UIElement[] children) {
            var panel = new StackPanel();
            foreach (UIElement child in children) panel.Children.Add(child);
            return panel;
        }
        static StackPanel Buttons(params Button[] buttons) {
            // Command buttons sit in a row aligned to the right, each with an 8-unit gap on its
            // left.
            StackPanel panel = Stack(buttons);
            panel.Orientation = Orientation.Horizontal; panel.HorizontalAlignment = HorizontalAlignment.Right; panel.Margin = new Thickness(0, 20, 0, 0);
            return panel;
        }
        void Open(UIElement content) { page.Content = content; }

        /// <summary>
        /// note is shown in red under the question. The back callback rebuilds this page with the
        /// note it gets, for example after elevation was declined.
        /// </summary>
        UIElement UninstallPage(string note) {
            var text = Text(note ?? "", 13); text.Foreground = Brushes.Firebrick;
            return Stack(Text(chinese ? "卸载 IxteTix" : "Uninstall IxteTix", 22),
                Text(chinese ? "要从以下位置删除 IxteTix 吗？\n" + root : "Remove IxteTix from this folder?\n" + root, 13), text,
                Buttons(Command(chinese ? "卸载" : "Uninstall", delegate { Deliver(chinese ? "正在卸载 IxteTix" : "Uninstalling IxteTix", root, "remove", again => Open(UninstallPage(again))); }),
                    CloseButton()));
        }
        Button CloseButton() { return Command(chinese ? "关闭" : "Close", delegate { Close(); }); }
        /// <summary>
        /// A removal offers only Close. An install also shows its folder and offers to start the
        /// app.
        /// </summary>
        UIElement DonePage(string directory, bool removed) {
            var close = CloseButton();
            if (removed) return Stack(Text(chinese ? "IxteTix 已卸载。" : "IxteTix has been removed.", 22), Buttons(close));
            return Stack(Text(chinese ? "IxteTix 已安装。" : "IxteTix is installed.", 22), Text(directory, 13),
                Buttons(Command(chinese ? "打开 IxteTix" : "Open IxteTix", delegate { OpenApp(directory); }), close));
        }
        void OpenApp(string directory) {
            // Starts IxteTix.exe through the shell from the installed folder and then closes
            // setup; an update ends here as well.
            Process.Start(new ProcessStartInfo(Path.Combine(directory, "IxteTix.exe")) { UseShellExecute = true, WorkingDirectory = directory }); Close();
        }
        UIElement ErrorPage(string error) {
            return Stack(Text(chinese ? "操作未能完成" : "The operation could not be completed", 22), Text(error, 13),
                Buttons(CloseButton()));
        }

        /// <summary>
        /// Every field gets fixed sample values, and the named page opens; any unknown name falls
        /// back to the install page. The buttons stay inert because Command skips their handlers in
        /// a preview.
        /// </summary>
        void Preview(string name) {
            folder.Text = Sample; summary.Text = Summary("0.1.0", 48 * 1024 * 1024);
            progressTitle.Text = chinese ? "正在安装 IxteTix" : "Installing IxteTix"; bar.Value = 42; step.Text = Words("extract");
            if (name == "progress") Open(progressPage);
            else if (name == "done") Open(DonePage(Sample, false));
            else if (name == "error") Open(ErrorPage("There is not enough free space on the selected drive."));
            else if (name == "uninstall") Open(UninstallPage(null));
            else Open(installPage);
        }

        /// <summary>
        /// For example, 48 × 1024 × 1024 bytes gives "48.0 MB". The invariant culture keeps the
        /// decimal point a dot in both languages.
        /// </summary>
        string Summary(string version, long bytes) {
            return (chinese ? "版本 " : "Version ") + version + (chinese ? " · 所需空间 " : " · Size ") +
                (bytes / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
        }
        void Summarize() {
            // Does nothing until Fetch has set manifest.
            if (manifest != null) summary.Text = Summary(manifest.Version, InstallEngine.InstalledBytes(manifest, manifest.UninstallerBytes, folder.Text));
        }
        /// <summary>
        /// Any failure replaces the summary with the exception message and leaves Install disabled.
        /// The continuation after await runs on the UI thread, so it can touch controls.
        /// </summary>
        async void Fetch() {
            summary.Text = chinese ? "正在获取最新版本…" : "Checking for the latest version…";
            try {
                manifest = await Task.Run(delegate {
                    // Without Package.Online, the manifest comes from Package.Manifest and release
                    // stays null. Online, the latest release is kept for the later download, and
                    // the manifest is read from its PackageEnvelope.
                    if (!Package.Online) return Package.Manifest();
                    release = UpdateTrust.Latest();
                    return UpdateTrust.PackageMetadata(Convert.FromBase64String(release.PackageEnvelope));
                });
                Summarize(); install.IsEnabled = true;
            } catch (Exception e) { summary.Text = e.Message; }
        }
        void Install() {
            string directory;
            // Destination can refuse the folder text; its message is shown and nothing starts.
            try { directory = InstallEngine.Destination(folder.Text); }
            catch (Exception e) { message.Text = e.Message; return; }
            message.Text = "";
            // For an install, back reopens the install page with the note in message, and a null
            // note clears it.
            Deliver(chinese ? "正在安装 IxteTix" : "Installing IxteTix", directory, desktop.IsChecked == true ? "install-desktop" : "install",
                note => { message.Text = note ?? ""; Open(installPage); });
        }

        /// <summary>
        /// Install, update (operation null) or remove (no download) on the progress page. back shows the
        /// page before with a note, after a cancelled download or a declined elevation; with none, as in an
        /// update, the note goes to the error page.
        /// </summary>
        async void Deliver(string title, string directory, string operation, Action<string> back) {
            // The page and flag are reset because the same progress page is reused by every
            // attempt.
            progressTitle.Text = title; bar.Value = 0; step.Text = ""; cancelled = false;
            // Cancel is shown only when a download will happen and there is a page to go back to.
            cancel.IsEnabled = true; cancel.Visibility = back != null && operation != "remove" && Package.Online ? Visibility.Visible : Visibility.Collapsed;
            Open(progressPage); busy = true;
            string temporary = null; Exception failure = null;
            try {
                await Task.Run(delegate {
                    string package = null;
                    if (operation == null) {
                        // For an update, the release is fetched again after the parent has been
                        // waited for. The operation is then chosen: portable, or a desktop install
                        // if the existing desktop shortcut targets the directory.
                        Program.WaitForParent();
                        if (Package.Online) release = UpdateTrust.Latest();
                        string shortcut = Path.Combine(Environment.GetFolderPath(Distribution.PerUser ? Environment.SpecialFolder.Desktop : Environment.SpecialFolder.CommonDesktopDirectory), "IxteTix.lnk");
                        operation = Program.Portable ? "portable" : ShortcutSet.Targets(shortcut, directory) ? "install-desktop" : "install";
                    }
                    if (operation != "remove" && Package.Online) {
                        // Each run downloads into its own new temporary folder.
                        temporary = Path.Combine(Path.GetTempPath(), "IxteTix-Setup-" + Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(temporary); package = Path.Combine(temporary, "client.zip");
                        Step(0, chinese ? "正在下载 IxteTix…" : "Downloading IxteTix…");
                        UpdateTrust.Download(release.Artifacts["client"], release.Build, package, percent => Step(percent, null), () => cancelled);
                        // The button is hidden once the download ends, because the worker step
                        // cannot be cancelled. A flag raised during the download still stops the
                        // run here.
                        Dispatcher.Invoke(delegate { cancel.Visibility = Visibility.Collapsed; });
                        if (cancelled) throw new OperationCanceledException();
                    }
                    // Blocks this pool thread until the worker process has exited.
                    Worker(directory, operation, package);
                });
            } catch (Exception e) { failure = e; }
            finally {
                busy = false;
                // The temporary folder is removed only after the worker has exited. I/O and access
                // errors are ignored, so a cleanup failure never replaces the operation's outcome.
                if (temporary != null) try { Directory.Delete(temporary, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            // Outcome routing: a cancellation or native error 1223 returns through back when there
            // is one; any other failure shows the error page; success starts the app after an
            // update, or shows the done page.
            var declined = failure as Win32Exception;
            if (back != null && failure is OperationCanceledException) back(null);
            else if (back != null && declined != null && declined.NativeErrorCode == 1223) back(chinese ? "需要管理员权限才能继续。" : "Administrator permission is needed to continue.");
            else if (failure != null) Open(ErrorPage(failure.Message));
            else if (Program.IsUpdate) OpenApp(directory);
            else Open(DonePage(directory, operation == "remove"));
        }

        void Step(int percent, string text) {
            // Step is called from pool threads, so it posts to the dispatcher. A null text keeps
            // the current label.
            Dispatcher.BeginInvoke(new Action(delegate { bar.Value = percent; if (text != null) step.Text = text; }));
        }
        /// <summary>
        /// Maps the worker's step names to labels. Any other name gives null, so Step leaves the
        /// label as it was.
        /// </summary>
        string Words(string name) {
            if (name == "extract") return chinese ? "正在解压文件…" : "Extracting files…";
            if (name == "install") return chinese ? "正在安装文件…" : "Installing files…";
            if (name == "remove") return chinese ? "正在删除文件…" : "Removing files…";
            return null;
        }

        /// <summary>
        /// Starts the worker, elevated unless portable or per-user, and follows its messages until
        /// "success"; "error", or a pipe that closes without either, throws. It returns once the worker
        /// has exited, so that the package it read can be deleted.
        /// </summary>
        void Worker(string directory, string operation, string package) {
            // A fresh pipe name per run keeps two setups from connecting to each other's worker.
            string pipe = "IxteTix.Setup." + Guid.NewGuid().ToString("N");
            using (var server = new NamedPipeServerStream(pipe, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous)) {
                // Paths go through Package.Encode so that each one stays a single argument, and
                // "-" stands for no package, as in a removal or an offline run.
                var info = new ProcessStartInfo(Program.Exe, "--worker " + pipe + " " + Package.Encode(directory) + " " + operation + " " + (package == null ? "-" : Package.Encode(package))) { UseShellExecute = true, WorkingDirectory = Path.GetTempPath() };
                // The runas verb requests elevation. A refusal surfaces from Process.Start as the
                // Win32Exception that Deliver checks.
                if (!Program.Portable && !Distribution.PerUser) info.Verb = "runas";
                using (Process process = Process.Start(info)) {
                    // The finally clause waits for the worker to exit on every path, including a
                    // thrown error message.
                    try {
                        // Waits in 200 ms slices. Once the worker has exited, it gets one more
                        // slice for a connection made just before exit, and only then does the
                        // wait fail.
                        Task connection = server.WaitForConnectionAsync();
                        while (!connection.Wait(200)) if (process.HasExited && !connection.Wait(200)) throw new IOException(chinese ? "安装进程未能启动。" : "The setup worker did not start.");
                        // The worker writes UTF-8 without a BOM, one JSON WorkerMessage per line.
                        using (var reader = new StreamReader(server, new UTF8Encoding(false))) {
                            for (string line; (line = reader.ReadLine()) != null; ) {
                                WorkerMessage received = Package.Json.Deserialize<WorkerMessage>(line);
                                // "error" throws the worker's own text, and "success" returns;
                                // both end the read before the stream closes.
                                if (received.Step == "error") throw new IOException(received.Error);
                                if (received.Step == "success") return;
                                Step(received.Percent, Words(received.Step));
                            }
                        }
                        // Reached only when the pipe closed without "success" or "error".
                        throw new IOException(chinese ? "安装进程意外结束。" : "The setup worker ended unexpectedly.");
                    } finally { process.WaitForExit(); }
                }
            }
        }
    }
}
