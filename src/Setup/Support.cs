/*
 * Reads the package description from an external client package if one is set, otherwise from
 * embedded resources. The embedded copy is cached, and its uninstaller is checked against the
 * recorded size and hash. Language helpers map the Windows UI language to zh-CN or en. Integration
 * writes the Windows uninstall entry and then hands shortcut work to ShortcutSet. Both offer
 * Snapshot, which must be taken before any change and returns an action that puts the registry key
 * and shortcut files back as captured. PortableIntegration provides the same calls as no-ops.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
namespace IxteTix.Setup {
/// <summary>
/// One entry of the manifest's file list, giving its path, size in bytes and SHA-256 text.
/// </summary>
public sealed class PackageFile {
  public string Path {get;set;}
  public long Bytes {get;set;}
  public string Sha256 {get;set;}
}
public sealed class PackageManifest {
  /// <summary>
  /// Not public, so JavaScriptSerializer never fills or emits it; only the properties map to JSON.
  /// </summary>
  internal byte[] SignedBytes;
  public int Schema {get;set;}
  public long Build {get;set;}
  public string Channel{get;set;}
  public string Platform {get;set;}
  public long ArchiveBytes {get;set;}
  public string ArchiveSha256 {get;set;}
  public long UninstallerBytes {get;set;}
  public string UninstallerSha256 {get;set;}
  public string Product {get;set;}
  public string Version {get;set;}
  public string SourceCommit {get;set;}
  public PackageFile[] Files {get;set;}
}
public sealed class InstallRecord {
  public long Build {get;set;}
  public string Kind {get;set;}
  public string Channel {get;set;}
  public string Product {get;set;}
  public string Version {get;set;}
  public string Directory {get;set;}
  public string[] Files {get;set;}
}
public static class Package {
  /// <summary>
  /// When set, Resource and Manifest take the archive, uninstaller and manifest from it instead of
  /// the assembly.
  /// </summary>
  public static ClientPackage External;
  public static readonly JavaScriptSerializer Json=new JavaScriptSerializer();
  public static bool Online { get { return true; } }
  /// <summary>
  /// Only payload.zip and uninstall.exe are redirected to External; every other name is always read
  /// from the assembly. An absent resource throws InvalidDataException instead of returning null.
  /// </summary>
  public static Stream Resource(string name){
    if(External!=null&&name=="payload.zip")return External.Archive();
    if(External!=null&&name=="uninstall.exe")return External.Uninstaller();
    Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
    if(stream==null)throw new InvalidDataException("Missing package resource: "+name);
    return stream;
  }
  private static PackageManifest embedded;
  /// <summary>
  /// With External set, its manifest is returned unchecked here. Otherwise the embedded signature
  /// resource is parsed, the embedded uninstaller stream is verified against UninstallerBytes and
  /// UninstallerSha256, and the manifest is cached only once both pass.
  /// </summary>
  public static PackageManifest Manifest(){
    if(External!=null)return External.Manifest;
    if(embedded!=null)return embedded;
    PackageManifest manifest;
    using(Stream stream=Resource("package.signature.json"))manifest=UpdateTrust.PackageMetadata(UpdateTrust.ReadSmall(stream,UpdateTrust.MaxManifest));
    using(Stream stream=Resource("uninstall.exe"))UpdateTrust.CheckHash(stream,manifest.UninstallerBytes,manifest.UninstallerSha256);
    return embedded=manifest;
  }
  /// <summary>
  /// Returns uppercase hex without separators: BitConverter yields "AB-01-…", and dropping the
  /// dashes leaves 64 characters for SHA-256.
  /// </summary>
  public static string Hash(string path){
    using(FileStream stream=File.OpenRead(path))using(SHA256 hasher=SHA256.Create())
      return BitConverter.ToString(hasher.ComputeHash(stream)).Replace("-","");
  }
  /// <summary>
  /// Case-insensitive match on "zh" or any "zh-" tag, so "zh-TW" and "ZH-Hans" count; "zhx", "" and
  /// null do not.
  /// </summary>
  public static bool Chinese(string language){
    return language!=null&&(language.Equals("zh",StringComparison.OrdinalIgnoreCase)||
      language.StartsWith("zh-",StringComparison.OrdinalIgnoreCase));
  }
  [DllImport("kernel32.dll")]static extern ushort GetUserDefaultUILanguage();
  /// <summary>
  /// Turns the UI LANGID into a culture name. Any Chinese variant becomes zh-CN, and everything
  /// else, including LANGIDs with no known culture, becomes en.
  /// </summary>
  public static string SystemLanguage(){
    try{return Chinese(System.Globalization.CultureInfo.GetCultureInfo(GetUserDefaultUILanguage()).Name)?"zh-CN":"en";}
    catch(System.Globalization.CultureNotFoundException){return "en";}
  }
  /// <summary>
  /// Base64 of the UTF-8 bytes; Decode reverses it and throws FormatException on malformed Base64.
  /// </summary>
  public static string Encode(string value){return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));}
  public static string Decode(string value){return Encoding.UTF8.GetString(Convert.FromBase64String(value));}
}
public sealed class ShortcutSet {
  private readonly string menu;
  private readonly string desktop;
  private readonly bool addDesktop;
  public ShortcutSet(string menu,string desktop,bool addDesktop){this.menu=menu;this.desktop=desktop;this.addDesktop=addDesktop;}
  /// <summary>
  /// Records each non-empty path's current bytes, with null meaning the file was absent. The
  /// returned action writes old bytes back or deletes files created since, returning both shortcuts
  /// to this moment.
  /// </summary>
  public Action Snapshot(){
    string[] paths=new[]{menu,desktop}.Where(p=>!string.IsNullOrEmpty(p)).ToArray();
    byte[][] bytes=paths.Select(p=>File.Exists(p)?File.ReadAllBytes(p):null).ToArray();
    return delegate(){
      for(int i=0;i<paths.Length;i++)
        if(bytes[i]!=null)File.WriteAllBytes(paths[i],bytes[i]);
        else if(File.Exists(paths[i]))File.Delete(paths[i]);
    };
  }
  /// <summary>
  /// A null, empty or missing path gives false before any COM object is created, so Remove can pass
  /// an unset desktop path. Otherwise the result is true only when the stored target equals
  /// directory\IxteTix.exe, ignoring case.
  /// </summary>
  public static bool Targets(string shortcut,string directory){
    if(string.IsNullOrEmpty(shortcut)||!File.Exists(shortcut))return false;
    Type shellType=Type.GetTypeFromProgID("WScript.Shell",true);
    object shell=null,link=null;
    try{
      shell=Activator.CreateInstance(shellType);
      // On an existing file CreateShortcut loads the link, so TargetPath reads the saved target.
      link=shellType.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{shortcut});
      string target=link.GetType().InvokeMember("TargetPath",BindingFlags.GetProperty,null,link,null) as string;
      return string.Equals(target,Path.Combine(directory,"IxteTix.exe"),StringComparison.OrdinalIgnoreCase);
    }finally{
      // Both COM objects are released even when reading the target throws.
      if(link!=null)Marshal.FinalReleaseComObject(link);
      if(shell!=null)Marshal.FinalReleaseComObject(shell);
    }
  }
  /// <summary>
  /// An existing file pointing elsewhere blocks the write; an existing shortcut to this install is
  /// simply re-created.
  /// </summary>
  private void Write(string path,string directory){
    if(File.Exists(path)&&!Targets(path,directory))
      throw new IOException("An unrelated file conflicts with the installation: "+path);
    Integration.CreateShortcut(path,directory);
  }
  /// <summary>
  /// The menu shortcut is always written. With addDesktop false, a desktop shortcut to this install
  /// is deleted, but one pointing elsewhere is left alone.
  /// </summary>
  public void Apply(string directory){
    Write(menu,directory);
    if(string.IsNullOrEmpty(desktop))return;
    if(addDesktop)Write(desktop,directory);
    else if(Targets(desktop,directory))File.Delete(desktop);
  }
  /// <summary>
  /// Deletes only shortcuts targeting this directory, so same-named files for other targets
  /// survive.
  /// </summary>
  public void Remove(string directory){
    foreach(string path in new[]{menu,desktop})
      if(Targets(path,directory))File.Delete(path);
  }
}
public sealed class Integration:IIntegration {
  public const string KeyPath=@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\IxteTix";
  private readonly Microsoft.Win32.RegistryKey hive;
  private readonly string keyPath;
  private readonly ShortcutSet shortcuts;
  public Integration(Microsoft.Win32.RegistryKey hive,string keyPath,string shortcut,string desktop=null,bool addDesktop=true){
    this.hive=hive;this.keyPath=keyPath;
    shortcuts=new ShortcutSet(shortcut,desktop,addDesktop);
  }
  /// <summary>
  /// PerUser selects HKCU with the per-user Programs and Desktop folders, otherwise HKLM with the
  /// all-users folders. The 64-bit view is requested so a 32-bit process on 64-bit Windows uses the
  /// same key.
  /// </summary>
  public static Integration Machine(bool addDesktop=true){
    return new Integration(Microsoft.Win32.RegistryKey.OpenBaseKey(
      Distribution.PerUser?Microsoft.Win32.RegistryHive.CurrentUser:Microsoft.Win32.RegistryHive.LocalMachine,
      Microsoft.Win32.RegistryView.Registry64),KeyPath,
      Path.Combine(Environment.GetFolderPath(Distribution.PerUser?Environment.SpecialFolder.Programs:Environment.SpecialFolder.CommonPrograms),"IxteTix.lnk"),
      Path.Combine(Environment.GetFolderPath(Distribution.PerUser?Environment.SpecialFolder.Desktop:Environment.SpecialFolder.CommonDesktopDirectory),"IxteTix.lnk"),addDesktop);
  }
  /// <summary>
  /// Null when the key is absent or InstallLocation is missing or not a string.
  /// </summary>
  public static string InstalledDirectory(){
    using(Microsoft.Win32.RegistryKey hive=Microsoft.Win32.RegistryKey.OpenBaseKey(
      Distribution.PerUser?Microsoft.Win32.RegistryHive.CurrentUser:Microsoft.Win32.RegistryHive.LocalMachine,
      Microsoft.Win32.RegistryView.Registry64))using(Microsoft.Win32.RegistryKey key=hive.OpenSubKey(KeyPath))
      return key==null?null:key.GetValue("InstallLocation") as string;
  }
  /// <summary>
  /// Values are read with DoNotExpandEnvironmentNames and their kinds are saved, so an ExpandString
  /// is restored unexpanded. The action deletes the key, recreates it only if it existed before,
  /// and then restores the shortcuts.
  /// </summary>
  public Action Snapshot(){
    Dictionary<string,object> values=null;Dictionary<string,Microsoft.Win32.RegistryValueKind> kinds=null;
    using(Microsoft.Win32.RegistryKey key=hive.OpenSubKey(keyPath))if(key!=null){
      values=key.GetValueNames().ToDictionary(n=>n,n=>key.GetValue(n,null,Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames));
      kinds=key.GetValueNames().ToDictionary(n=>n,n=>key.GetValueKind(n));
    }
    Action restoreShortcuts=shortcuts.Snapshot();
    return delegate(){
      // Deleting first also removes values added since the snapshot; false makes an absent key no
      // error.
      hive.DeleteSubKeyTree(keyPath,false);
      if(values!=null)using(Microsoft.Win32.RegistryKey key=hive.CreateSubKey(keyPath))
        foreach(KeyValuePair<string,object> v in values)key.SetValue(v.Key,v.Value,kinds[v.Key]);
      restoreShortcuts();
    };
  }
  /// <summary>
  /// A recorded InstallLocation whose folder still exists and differs from directory, ignoring
  /// case, throws before anything is written. A stale location whose folder is gone is overwritten.
  /// </summary>
  public void Register(string directory,PackageManifest manifest,long bytes){
    using(Microsoft.Win32.RegistryKey old=hive.OpenSubKey(keyPath)){
      string previous=old==null?null:old.GetValue("InstallLocation") as string;
      if(!string.IsNullOrEmpty(previous)&&Directory.Exists(previous)&&!string.Equals(previous,directory,StringComparison.OrdinalIgnoreCase))
        throw new IOException("IxteTix is already installed in another folder. Uninstall it before changing location.");
    }
    using(Microsoft.Win32.RegistryKey key=hive.CreateSubKey(keyPath)){
      key.SetValue("DisplayName","IxteTix");
      key.SetValue("DisplayVersion",manifest.Version);
      key.SetValue("Publisher","IxteTix");
      key.SetValue("InstallLocation",directory);
      key.SetValue("DisplayIcon",Path.Combine(directory,"IxteTix.exe"));
      // Quoted so paths with spaces survive as one argument.
      key.SetValue("UninstallString","\""+Path.Combine(directory,"Uninstall.exe")+"\" --uninstall");
      key.SetValue("URLInfoAbout","https://product.example");
      key.SetValue("InstallDate",DateTime.Now.ToString("yyyyMMdd",System.Globalization.CultureInfo.InvariantCulture));
      // Kilobytes rounded up and capped to fit a DWORD: 1,025 bytes gives (1025+1023)/1024 = 2.
      key.SetValue("EstimatedSize",(int)Math.Min(int.MaxValue,(bytes+1023)/1024),Microsoft.Win32.RegistryValueKind.DWord);
      key.SetValue("NoModify",1,Microsoft.Win32.RegistryValueKind.DWord);
      key.SetValue("NoRepair",1,Microsoft.Win32.RegistryValueKind.DWord);
    }
    // Environment shortcuts are a convenience for an app that already exists.
    // Registering first prevents an interruption there from reporting success.
    shortcuts.Apply(directory);
  }
  /// <summary>
  /// Creates the parent folder first so Save has somewhere to write. An existing file at the path
  /// is replaced by a link with the new target, working directory and description.
  /// </summary>
  public static void CreateShortcut(string shortcut,string directory){
    Directory.CreateDirectory(Path.GetDirectoryName(shortcut));
    // Avoid depending on Microsoft interop assemblies absent from this PC.
    // WScript.Shell is the stable automation contract for shortcut creation.
    Type shellType=Type.GetTypeFromProgID("WScript.Shell",true);
    object shell=Activator.CreateInstance(shellType);
    object link=null;
    try{
      link=shellType.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{shortcut});
      Type linkType=link.GetType();
      linkType.InvokeMember("TargetPath",BindingFlags.SetProperty,null,link,new object[]{Path.Combine(directory,"IxteTix.exe")});
      linkType.InvokeMember("WorkingDirectory",BindingFlags.SetProperty,null,link,new object[]{directory});
      linkType.InvokeMember("Description",BindingFlags.SetProperty,null,link,new object[]{"IxteTix"});
      linkType.InvokeMember("Save",BindingFlags.InvokeMethod,null,link,null);
    }finally{
      if(link!=null)Marshal.FinalReleaseComObject(link);
      Marshal.FinalReleaseComObject(shell);
    }
  }
  /// <summary>
  /// Refuses unless the key exists and its InstallLocation matches directory, ignoring case, so one
  /// folder cannot unregister another. The key is deleted before the shortcuts.
  /// </summary>
  public void Remove(string directory){
    using(Microsoft.Win32.RegistryKey key=hive.OpenSubKey(keyPath)){
      if(key==null||!string.Equals(key.GetValue("InstallLocation") as string,directory,StringComparison.OrdinalIgnoreCase))
        throw new InvalidDataException("The registered installation does not match this folder.");
    }
    hive.DeleteSubKeyTree(keyPath,false);
    shortcuts.Remove(directory);
  }
}
public sealed class PortableIntegration:IIntegration {
  /// <summary>
  /// Portable mode changes neither the registry nor shortcuts, so its rollback action does nothing.
  /// </summary>
  public Action Snapshot(){return delegate(){};}
  public void Register(string directory,PackageManifest manifest,long bytes){}
  public void Remove(string directory){}
}
}
