/*
 * Installs, updates and uninstalls the website edition of the package into a local folder, with
 * the option to roll back. The static helpers Relative, Destination, Under and NoLinks check every
 * path before it is used: each path must stay inside the chosen folder, must pass through no
 * reparse point, and must not use a reserved name. Install first checks the manifest against any
 * existing record and signed marker. It then extracts and hashes the archive into a staging folder
 * beside the destination, moves any colliding files into a backup, moves the staged files in and
 * registers the result. Uninstall stops running copies of the program, moves the recorded files
 * into a tombstone folder, removes empty directories and unregisters. When undoing a failed step
 * also fails, the staging or tombstone folder is kept and its path is reported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace IxteTix.Setup {
    /// <summary>
    /// The integration supplies Snapshot, Register and Remove. In portable mode the uninstaller is
    /// omitted, and the record stores an empty directory and the kind "portable".
    /// </summary>
    public sealed class InstallEngine {
        /// <summary>
        /// Written into every installed folder. It lists the files the installation owns and may
        /// never appear as a package entry.
        /// </summary>
        public const string RecordName = ".ixtetix-install.json";
        /// <summary>
        /// Holds manifest.SignedBytes when these are present. On a later update UpdateTrust reads
        /// it back to check the channel and the build number.
        /// </summary>
        public const string MarkerName = "ixtetix-release.json";
        readonly IIntegration integration; readonly bool portable;
        public InstallEngine(IIntegration integration, bool portable = false) { this.integration = integration; this.portable = portable; }
        /// <summary>
        /// Returns true when any component is followed directly by another, ignoring case, forming
        /// steamapps then common. For example, D:\Games\steamapps\common\IxteTix gives true. The
        /// loop bound keeps a trailing "steamapps" from indexing past the end.
        /// </summary>
        public static bool SteamDirectory(string directory) {
            string[] parts = Path.GetFullPath(directory).Replace('/', '\\').Split('\\');
            for (int i = 0; i + 1 < parts.Length; i++)
                if (parts[i].Equals("steamapps", StringComparison.OrdinalIgnoreCase) && parts[i + 1].Equals("common", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        public static string Relative(string relative) {
            // Rejects rooted paths and any colon, which covers drive-relative paths and stream
            // suffixes such as "a.txt:x".
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.IndexOf(':') >= 0) throw new InvalidDataException("Invalid package path.");
            // Empty components are rejected, so "a//b" fails and so does a zip directory entry
            // ending in "/". Dot segments, components ending in a dot or space, and invalid
            // characters are also rejected.
            string[] parts = relative.Replace('/', '\\').Split('\\'); if (parts.Any(p => p.Length == 0 || p == "." || p == ".." || p.EndsWith(".") || p.EndsWith(" ") || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)) throw new InvalidDataException("Invalid package path.");
            // Device names are matched on the text before the first dot, so "con.txt" and
            // "COM1.log" both fail. COM or LPT counts as reserved only when followed by exactly
            // one digit.
            foreach (string part in parts) { string stem = part.Split('.')[0].ToUpperInvariant(); if (new[] { "CON", "PRN", "AUX", "NUL", "CONIN$", "CONOUT$" }.Contains(stem) || (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && stem[3] >= '0' && stem[3] <= '9')) throw new InvalidDataException("Invalid package path."); }
            // The backslash-joined form acts as the canonical key that the rest of the class
            // compares case-insensitively.
            return string.Join("\\", parts);
        }
        /// <summary>
        /// Walks from the path up through every ancestor and throws on any existing directory that
        /// is a reparse point, then checks the path itself as a file. Ancestors that do not exist
        /// yet are skipped, so a folder that has not been created still passes.
        /// </summary>
        public static void NoLinks(string path) { for (var d = new DirectoryInfo(path); d != null; d = d.Parent) if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Symbolic links and junctions are not supported for installation."); if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Symbolic links are not supported for installation."); }
        public static string Destination(string path) {
            // UNC paths (leading \\) and quotes are refused, so only local rooted paths continue.
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) || path.StartsWith("\\\\") || path.IndexOf('"') >= 0) throw new IOException("Choose a local installation folder.");
            // After trimming, a drive root such as "C:\" becomes "C:", whose length is below 4, so
            // it is rejected. Any colon after the drive letter is rejected, and so is an existing
            // file. The rest goes through Relative, so "D:\Apps\IxteTix\" is checked as
            // "Apps\IxteTix".
            string full = Path.GetFullPath(path).TrimEnd('\\'); if (full.Length < 4 || full.Substring(2).IndexOf(':') >= 0 || File.Exists(full)) throw new IOException("Choose a dedicated installation folder."); Relative(full.Substring(3));
            string[] danger = { Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) };
            // Rejects a folder that equals one of these, or that is an ancestor of one (C:\Users
            // when the profile lies beneath it). Anything inside the Windows folder is also
            // rejected. Subfolders of Program Files or the profile are allowed.
            foreach (string root in danger.Where(r => !string.IsNullOrEmpty(r))) if (full.Equals(root, StringComparison.OrdinalIgnoreCase) || root.StartsWith(full + "\\", StringComparison.OrdinalIgnoreCase) || (root == Environment.GetFolderPath(Environment.SpecialFolder.Windows) && full.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))) throw new IOException("Choose a dedicated installation folder.");
            NoLinks(full); return full;
        }
        /// <summary>
        /// Best effort only: IO and access errors are swallowed, so a leftover folder never hides
        /// the real result. Because NoLinks throws IOException, a linked folder is left in place
        /// rather than deleted recursively.
        /// </summary>
        static void Cleanup(string directory) { try { if (Directory.Exists(directory)) { NoLinks(directory); Directory.Delete(directory, true); } } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        /// <summary>
        /// Every file operation in the class goes through this. The separator in the prefix test
        /// stops "C:\App" from accepting "C:\AppX\file".
        /// </summary>
        static string Under(string root, string relative) { string p = Path.GetFullPath(Path.Combine(root, Relative(relative))); if (!p.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) throw new IOException("Path escaped installation folder."); NoLinks(p); return p; }
        /// <summary>
        /// Returns null only when no record file exists. A record that is present but wrong throws
        /// instead.
        /// </summary>
        static InstallRecord ReadRecord(string directory) { string f = Under(directory, RecordName); if (!File.Exists(f)) return null;
            var record = Package.Json.Deserialize<InstallRecord>(File.ReadAllText(f));
            // A missing channel counts as website. For an installed kind the stored directory must
            // equal this folder, so a record copied from another folder is refused.
            if (record == null || record.Product != "IxteTix" || record.Files == null || (record.Channel ?? "website") != "website" || (record.Kind != "portable" && !string.Equals(record.Directory, directory, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Invalid installation record.");
            // Runs every listed file through Under to validate its path. The result is discarded.
            foreach (string relative in record.Files) Under(directory, relative);
            // The exact names are required: IxteTix.exe always, and Uninstall.exe unless the kind
            // is portable.
            if (!record.Files.Contains("IxteTix.exe") || (record.Kind != "portable" && !record.Files.Contains("Uninstall.exe"))) throw new InvalidDataException("Incomplete installation record.");
            return record; }
        /// <summary>
        /// Opens each existing file for read and write with no sharing and closes it at once. A
        /// file held by another process throws here, before anything has moved. Missing files are
        /// skipped.
        /// </summary>
        static void CheckUnlocked(IEnumerable<string> paths) { foreach (string path in paths) if (File.Exists(path)) using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
        /// <summary>
        /// Twice the payload plus 16 MiB, so a 100 MiB payload needs 216 MiB. Overflow throws
        /// because of checked.
        /// </summary>
        public static long RequiredBytes(PackageManifest manifest) { return checked(manifest.Files.Sum(f => f.Bytes) * 2L + 16L * 1024L * 1024L); }
        /// <summary>
        /// The file list contains the normalized manifest paths, then Uninstall.exe unless
        /// portable, then the marker when signed bytes exist. The record never lists itself.
        /// </summary>
        public static byte[] RecordBytes(PackageManifest manifest, string directory, bool portable = false) { return System.Text.Encoding.UTF8.GetBytes(Package.Json.Serialize(new InstallRecord { Product = "IxteTix", Version = manifest.Version, Build = manifest.Build, Kind = portable ? "portable" : "installed", Directory = portable ? "" : directory, Channel = manifest.Channel, Files = manifest.Files.Select(f => Relative(f.Path)).Concat(portable ? new string[0] : new[] { "Uninstall.exe" }).Concat(manifest.SignedBytes == null ? new string[0] : new[] { MarkerName }).ToArray() })); }
        /// <summary>
        /// The sum of everything that ends up on disk: the payload, the uninstaller unless
        /// portable, the marker bytes and the serialized record.
        /// </summary>
        public static long InstalledBytes(PackageManifest manifest, long uninstallerBytes, string directory, bool portable = false) {
            return checked(manifest.Files.Sum(f => f.Bytes) + (portable ? 0L : uninstallerBytes) + (manifest.SignedBytes == null ? 0L : manifest.SignedBytes.LongLength) + RecordBytes(manifest, directory, portable).LongLength);
        }
        /// <summary>
        /// Each factory is called once, and the uninstaller only when not portable. Progress
        /// receives a percentage from 0 to 100 and a phase name.
        /// </summary>
        public void Install(string destination, PackageManifest manifest, Func<Stream> archive, Func<Stream> uninstaller, Action<int, string> progress) {
            string directory = Destination(destination);
            if (SteamDirectory(directory) || (manifest.Channel ?? "website") != "website") throw new InvalidDataException("This package cannot update another edition.");
            if (manifest.Product != "IxteTix" || manifest.Files == null || manifest.Files.Length == 0) throw new InvalidDataException("Invalid package manifest.");
            string[] relatives = manifest.Files.Select(f => Relative(f.Path)).ToArray();
            // Rejects names that differ only in case, reserved names, and a missing IxteTix.exe
            // (matched exactly). It also rejects negative sizes and hashes that are not 64
            // characters long.
            if (relatives.Distinct(StringComparer.OrdinalIgnoreCase).Count() != relatives.Length || relatives.Any(f => f.Equals(RecordName, StringComparison.OrdinalIgnoreCase) || f.Equals(MarkerName, StringComparison.OrdinalIgnoreCase) || f.Equals("Uninstall.exe", StringComparison.OrdinalIgnoreCase)) || !relatives.Contains("IxteTix.exe") || manifest.Files.Any(f => f.Bytes < 0 || f.Sha256 == null || f.Sha256.Length != 64)) throw new InvalidDataException("Invalid package manifest.");
            // An invalid existing record throws here, before anything is changed.
            InstallRecord previous = ReadRecord(directory);
            string markerPath = Under(directory, MarkerName);
            if (File.Exists(markerPath)) {
                PackageManifest existing;
                // The marker is read with a size cap, then parsed by UpdateTrust.
                using (var input = File.OpenRead(markerPath)) existing = UpdateTrust.InstalledMetadata(UpdateTrust.ReadSmall(input, UpdateTrust.MaxManifest));
                if (existing.Channel != "website") throw new InvalidDataException("This package cannot update another edition.");
                if (manifest.Build < existing.Build) throw new InvalidDataException("Package downgrade is not supported.");
                // Owned means the files named in the installed marker, plus the marker itself and
                // the uninstaller.
                string[] owned = existing.Files.Select(f => Relative(f.Path)).Concat(new[] { MarkerName, "Uninstall.exe" }).ToArray();
                // A record claiming files outside that set is refused, so it cannot cause
                // unrelated files to be replaced.
                if (previous != null && previous.Files.Any(f => !owned.Contains(Relative(f), StringComparer.OrdinalIgnoreCase)))
                    throw new InvalidDataException("Invalid installation record.");
                // A portable folder with a marker but no record is treated as
                // holding the files listed in that marker.
                if (previous == null && portable) previous = new InstallRecord { Product = "IxteTix", Version = existing.Version, Build = existing.Build, Kind = "portable", Directory = "", Files = owned.Where(f => f != "Uninstall.exe").ToArray() };
            }
            // An installed folder cannot be updated as portable, and the reverse is also refused.
            if (previous != null && (previous.Kind == "portable") != portable) throw new InvalidDataException("Package installation mode does not match this folder.");
            if (previous != null && manifest.Build < previous.Build) throw new InvalidDataException("Package downgrade is not supported.");
            // Without a record the folder must be absent or empty. An installed-mode folder that
            // has a marker but no record therefore fails here.
            if (Directory.Exists(directory) && previous == null && Directory.EnumerateFileSystemEntries(directory).Any()) throw new IOException("The selected folder contains other files. Choose an empty folder.");
            if (new DriveInfo(Path.GetPathRoot(directory)).AvailableFreeSpace < RequiredBytes(manifest)) throw new IOException("There is not enough free space on the selected drive.");
            // Desired lists every file that will exist afterwards, and the record comes last.
            string[] desired = relatives.Concat(portable ? new string[0] : new[] { "Uninstall.exe" }).Concat(manifest.SignedBytes == null ? new string[0] : new[] { MarkerName }).Concat(new[] { RecordName }).ToArray();
            string[] replaced = previous == null ? new string[0] : previous.Files.Concat(new[] { RecordName }).ToArray();
            // Collision is the case-insensitive union of new and previous files. These are the
            // paths that may be backed up.
            string[] collision = desired.Concat(replaced).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // An existing file at a new path that the previous installation did not own aborts the
            // update. For example, a stray readme.txt sitting where the new package adds
            // readme.txt.
            foreach (string path in desired) if (File.Exists(Under(directory, path)) && !replaced.Contains(path, StringComparer.OrdinalIgnoreCase)) throw new IOException("An unrelated file conflicts with the installation: " + path);
            CheckUnlocked(collision.Select(f => Under(directory, f)));
            // Taken before any change, and invoked only if registration was attempted.
            Action rollback = integration.Snapshot();
            // The staging root sits beside the destination, on the same drive, under a random
            // name.
            string root = Path.Combine(Path.GetDirectoryName(directory), ".ixtetix-stage-" + Guid.NewGuid().ToString("N"));
            NoLinks(root); Directory.CreateDirectory(root);
            string stage = Path.Combine(root, "new"); string backup = Path.Combine(root, "backup"); Directory.CreateDirectory(stage);
            // Created means the destination is removed again if a failure leaves it empty.
            // Recovery means the staging root is kept.
            var installed = new List<string>(); var preserved = new List<string>(); bool created = !Directory.Exists(directory), done = false, registered = false, recovery = false;
            try {
                // The total is at least 1, so a package of empty files never divides by zero.
                long total = Math.Max(1L, manifest.Files.Sum(f => f.Bytes)); long extracted = 0;
                using (var source = archive())
                using (var zip = new ZipArchive(source, ZipArchiveMode.Read)) {
                    // With the count check, the duplicate check and the manifest lookup together,
                    // the archive must hold exactly the manifest's files.
                    if (zip.Entries.Count != relatives.Length) throw new InvalidDataException("Package file count does not match.");
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (ZipArchiveEntry entry in zip.Entries) {
                        string relative = Relative(entry.FullName);
                        if (!seen.Add(relative)) throw new InvalidDataException("Duplicate package entry.");
                        int index = Array.FindIndex(relatives, f => string.Equals(f, relative, StringComparison.OrdinalIgnoreCase));
                        // The declared entry size is compared before any byte is written.
                        if (index < 0 || entry.Length != manifest.Files[index].Bytes) throw new InvalidDataException("Package file does not match the manifest.");
                        string target = Under(stage, relative); Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // Copies in 128 KiB blocks and scales progress to 0–85. For example, 50 of
                        // 200 MiB reports 21.
                        using (Stream input = entry.Open(), output = File.Create(target)) { var buffer = new byte[128 * 1024]; int read; while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { output.Write(buffer, 0, read); extracted += read; progress((int)Math.Min(85L, extracted * 85L / total), "extract"); } }
                        if (!string.Equals(Package.Hash(target), manifest.Files[index].Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Package integrity check failed: " + relative);
                    }
                }
                if (!portable) {
                    using (var input = uninstaller()) using (var output = File.Create(Under(stage, "Uninstall.exe"))) input.CopyTo(output);
                    // The uninstaller is verified only when the manifest supplies its hash. Its
                    // size and its hash must then both match.
                    if (manifest.UninstallerSha256 != null && (new FileInfo(Under(stage, "Uninstall.exe")).Length != manifest.UninstallerBytes || !string.Equals(Package.Hash(Under(stage, "Uninstall.exe")), manifest.UninstallerSha256, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Package uninstaller integrity check failed.");
                }
                if (manifest.SignedBytes != null) File.WriteAllBytes(Under(stage, MarkerName), manifest.SignedBytes);
                File.WriteAllBytes(Under(stage, RecordName), RecordBytes(manifest, directory, portable));
                progress(88, "install");
                Directory.CreateDirectory(directory);
                // Each existing colliding file moves into the backup under the same relative path
                // and is recorded in preserved for restore.
                foreach (string path in collision) { string old = Under(directory, path), keep = Under(backup, path); if (File.Exists(old)) { Directory.CreateDirectory(Path.GetDirectoryName(keep)); File.Move(old, keep); preserved.Add(path); } }
                // Staged files move in the desired order, so the record arrives only after the
                // payload, marker and uninstaller are in place.
                foreach (string relative in desired) { string target = Under(directory, relative); Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Move(Under(stage, relative), target); installed.Add(relative); progress(92, "install"); }
                // Registered is set before Register, so a Register that partly applied and then
                // threw is still rolled back.
                registered = true; integration.Register(directory, manifest, manifest.Files.Sum(f => f.Bytes)); progress(100, "done"); done = true;
            } catch (Exception error) {
                // Undoes the work in reverse: first the registration, then the newly installed
                // files, then the backed-up files moved back. Every failure is collected instead
                // of stopping.
                var failures = new List<Exception>();
                if (registered) try { rollback(); } catch (Exception e) { failures.Add(e); }
                foreach (string path in installed.AsEnumerable().Reverse()) try { File.Delete(Under(directory, path)); } catch (Exception e) { failures.Add(e); }
                foreach (string path in preserved.AsEnumerable().Reverse()) try { File.Move(Under(backup, path), Under(directory, path)); } catch (Exception e) { failures.Add(e); }
                // If any undo step failed, the staging root with its backup is kept, and its path
                // is reported together with the original error.
                if (failures.Count > 0) { recovery = true; failures.Insert(0, error); throw new IOException("Recovery backup: " + root, new AggregateException(failures)); }
                // Rethrows the original error. The finally block then deletes the staging root
                // unless recovery is set, and deletes a newly created destination that is still
                // empty.
                throw;
            } finally { if (!recovery) Cleanup(root); if (created && !done && Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory); }
        }
        public void Uninstall(string destination, Action<int, string> progress) {
            string directory = Destination(destination);
            // The current directory is compared against the install folder, including any folder
            // inside it.
            string current = Path.GetFullPath(Environment.CurrentDirectory).TrimEnd('\\');
            // Leave the installation folder before removing it.
            if (current.Equals(directory, StringComparison.OrdinalIgnoreCase) || current.StartsWith(directory + "\\", StringComparison.OrdinalIgnoreCase)) Environment.CurrentDirectory = Path.GetTempPath();
            // Unlike Install, a folder with no record throws here.
            InstallRecord record = ReadRecord(directory); if (record == null) throw new IOException("No IxteTix installation was found in this folder.");
            // The record itself is added so that it is removed along with the files it lists.
            string[] files = record.Files.Concat(new[] { RecordName }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Running copies are stopped before the lock check, so their open files do not cause a
            // failure.
            StopInstalledApplication(directory); CheckUnlocked(files.Select(f => Under(directory, f)));
            Action rollback = integration.Snapshot(); string tombstone = Path.Combine(Path.GetDirectoryName(directory), ".ixtetix-remove-" + Guid.NewGuid().ToString("N"));
            // Files move into the tombstone instead of being deleted, so a failure can put them
            // back.
            var moved = new List<string>(); bool removed = false, recovery = false; Directory.CreateDirectory(tombstone);
            try {
                foreach (string relative in files) {
                    string old = Under(directory, relative);
                    // Files already missing are skipped and do not count toward moved.
                    if (File.Exists(old)) { string target = Under(tombstone, relative); Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Move(old, target); moved.Add(relative); }
                    // Reports up to 90; for example, 3 of 6 files moved gives 45.
                    progress(moved.Count * 90 / files.Length, "remove");
                }
                // Files the record does not list stay, together with their folders. Removed is set
                // before integration.Remove, so a failing Remove is rolled back.
                RemoveEmptyDirectories(directory, directory); removed = true; integration.Remove(directory); progress(100, "removed");
            } catch (Exception error) {
                var failures = new List<Exception>();
                if (removed) try { rollback(); } catch (Exception e) { failures.Add(e); }
                // Parent folders are recreated first, because RemoveEmptyDirectories may already
                // have deleted them.
                foreach (string relative in moved.AsEnumerable().Reverse()) try { string restore = Under(directory, relative); Directory.CreateDirectory(Path.GetDirectoryName(restore)); File.Move(Under(tombstone, relative), restore); } catch (Exception e) { failures.Add(e); }
                // If any restore step failed, the tombstone is kept and its path reported.
                // Otherwise the finally block deletes it.
                if (failures.Count > 0) { recovery = true; failures.Insert(0, error); throw new IOException("Recovery backup: " + tombstone, new AggregateException(failures)); }
                throw;
            } finally { if (!recovery) Cleanup(tombstone); }
        }
        /// <summary>
        /// Matches processes by name, then keeps only those whose main module is this folder's
        /// IxteTix.exe.
        /// </summary>
        static void StopInstalledApplication(string directory) {
            string program = Under(directory, "IxteTix.exe");
            var processes = new List<Process>();
            Dictionary<int, int> parents = ProcessParents();
            foreach (Process process in Process.GetProcessesByName("IxteTix")) {
                bool mine;
                // Processes that exit or cannot be inspected throw here and are skipped after
                // disposal.
                try { IntPtr force = process.Handle; mine = !process.HasExited && string.Equals(Path.GetFullPath(process.MainModule.FileName), program, StringComparison.OrdinalIgnoreCase); }
                catch (InvalidOperationException) { process.Dispose(); continue; } catch (System.ComponentModel.Win32Exception) { process.Dispose(); continue; }
                if (mine) processes.Add(process); else process.Dispose();
            }
            try {
                var ids = new HashSet<int>(processes.Select(p => p.Id));
                // Only matched processes whose parent is not itself a matched instance are killed
                // first.
                foreach (var process in processes.Where(p => !parents.ContainsKey(p.Id) || !ids.Contains(parents[p.Id]))) StopProcess(process);
                // Polls every 100 ms for up to six seconds. StopProcess then kills any survivor.
                DateTime deadline = DateTime.UtcNow.AddSeconds(6);
                while (processes.Any(p => !p.HasExited) && DateTime.UtcNow < deadline) Thread.Sleep(100);
                foreach (var process in processes) StopProcess(process);
            } finally { foreach (Process process in processes) process.Dispose(); }
        }
        /// <summary>
        /// Waits up to ten seconds after Kill and throws IOException if the process still runs,
        /// which aborts the uninstall before any file moves. InvalidOperationException is ignored.
        /// </summary>
        static void StopProcess(Process process) { try { if (!process.HasExited) process.Kill(); if (!process.WaitForExit(10000)) throw new IOException("The installed IxteTix process did not exit."); } catch (InvalidOperationException) { } }

        /// <summary>
        /// Mirrors the Win32 PROCESSENTRY32W layout, with a 260-character name buffer. Size must be
        /// set before the first call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct ProcessEntry {
            public uint Size; public uint Usage; public uint ProcessId; public IntPtr DefaultHeap; public uint ModuleId;
            public uint Threads; public uint ParentId; public int Priority; public uint Flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Name;
        }
        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool Process32FirstW(IntPtr snapshot, ref ProcessEntry entry);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool Process32NextW(IntPtr snapshot, ref ProcessEntry entry);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
        /// <summary>
        /// Builds a map from process id to parent id using a Toolhelp snapshot. Flag 2 is
        /// TH32CS_SNAPPROCESS, and -1 is INVALID_HANDLE_VALUE.
        /// </summary>
        static Dictionary<int, int> ProcessParents() {
            var parents = new Dictionary<int, int>(); var snapshot = CreateToolhelp32Snapshot(2, 0); if (snapshot == new IntPtr(-1)) throw new IOException("Could not inspect application processes.");
            // A failing first enumeration call throws. The snapshot handle is closed in every
            // case.
            try { var entry = new ProcessEntry { Size = (uint)Marshal.SizeOf(typeof(ProcessEntry)) }; if (!Process32FirstW(snapshot, ref entry)) throw new IOException("Could not inspect application processes."); do parents[(int)entry.ProcessId] = (int)entry.ParentId; while (Process32NextW(snapshot, ref entry)); }
            finally { CloseHandle(snapshot); }
            return parents;
        }
        /// <summary>
        /// Recurses depth-first, skipping children that are reparse points, and deletes a directory
        /// only once it is empty. The root itself is included, so an emptied installation folder
        /// disappears.
        /// </summary>
        static void RemoveEmptyDirectories(string root, string directory) {
            string full = Path.GetFullPath(directory); if (!full.Equals(root, StringComparison.OrdinalIgnoreCase) && !full.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)) throw new IOException("Path escaped installation folder.");
            NoLinks(full);
            foreach (string child in Directory.GetDirectories(full)) if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0) RemoveEmptyDirectories(root, child);
            if (Directory.EnumerateFileSystemEntries(full).Any()) return;
            // Attempts 0 through 8 swallow IOException and sleep 100 ms. The tenth failure
            // propagates.
            for (int attempt = 0; ; attempt++) { try { Directory.Delete(full); return; } catch (IOException) when (attempt < 9) { Thread.Sleep(100); } }
        }
    }
}
