/*
 * Tests that the snapshots taken before an install or removal can undo it. They cover shortcut
 * files in a temporary folder and an uninstall registry key under a fresh test path in the current
 * user's hive. Both are removed afterwards.
 */
using System;
using System.IO;
using IxteTix.Setup;
using Microsoft.Win32;
using Xunit;

public class RollbackTests
{
    [Fact]
    public void ShortcutSnapshotPutsBackBytesAndDeletesNewFiles()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            string menu = Path.Combine(folder, "menu.lnk"), desktop = Path.Combine(folder, "desktop.lnk");
            File.WriteAllText(menu, "old");
            // The snapshot is taken while menu exists and desktop does not, so restoring must
            // bring back "old" and delete desktop.
            Action restore = new ShortcutSet(menu, desktop, true).Snapshot();
            File.WriteAllText(menu, "new"); File.WriteAllText(desktop, "new");
            restore();
            Assert.Equal("old", File.ReadAllText(menu));
            Assert.False(File.Exists(desktop));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void IntegrationRemovesOnlyItsFolderAndSnapshotRestoresTheKey()
    {
        string keyPath = @"Software\IxteTix.Tests\" + Guid.NewGuid().ToString("N");
        string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "IxteTix.lnk");
        // Both shortcut paths lie in a folder that does not exist, so only the registry key is in
        // play.
        var integration = new Integration(Registry.CurrentUser, keyPath, missing, missing);
        try
        {
            // Remove throws while no key exists, and likewise when the key names another folder.
            Assert.Throws<InvalidDataException>(() => integration.Remove("/opt/IxteTix"));
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
            {
                key.SetValue("InstallLocation", "/opt/IxteTix");
                key.SetValue("DisplayIcon", @"%ProgramFiles%\IxteTix\IxteTix.exe", RegistryValueKind.ExpandString);
            }
            Action restore = integration.Snapshot();
            Assert.Throws<InvalidDataException>(() => integration.Remove("/opt/Other"));
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath)) { key.SetValue("InstallLocation", "/changed"); key.SetValue("Added", 1); }
            restore();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath))
            {
                // After restore, the changed value is back and the added value is gone.
                Assert.Equal(new[] { "/opt/IxteTix", null }, new[] { key.GetValue("InstallLocation") as string, key.GetValue("Added") as string });
                // The DisplayIcon value keeps its ExpandString kind and its unexpanded text.
                Assert.Equal(RegistryValueKind.ExpandString, key.GetValueKind("DisplayIcon"));
                Assert.Equal(@"%ProgramFiles%\IxteTix\IxteTix.exe", key.GetValue("DisplayIcon", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
            }
            // The folder match ignores case; a successful Remove deletes the whole key.
            integration.Remove("/OPT/IxteTix");
            Assert.Null(Registry.CurrentUser.OpenSubKey(keyPath));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(keyPath, false); }
    }
}
