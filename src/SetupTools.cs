/*
 * Helpers the setup window calls: the download cache location, the release-signing public key,
 * the bundled signed manifest, the free-space check, shortcut repair and the diagnostics text.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace SKDesk.Setup
{
/// <summary>
/// Cache, key, bundled manifest and the side tools of the setup window.
/// </summary>
public static class SetupTools
{
    /// <summary>
    /// The per-user download cache, in the same folder as the setup log.
    /// </summary>
    public static string CacheRoot {
        get { return Path.GetDirectoryName(SetupDiagnostics.LogPath); }
    }
    /// <summary>
    /// The public half of the release-signing key; only the download server holds the private half.
    /// </summary>
    public static string Key() {
        return "<RSAKeyValue><Modulus>ySmai3fSVBnvBhTHmqD1jC0LCIHujrD0uiXxJSiHuzf8eh5AaKx5WfDjR23x+VYYG+fiSlcVWt1/H6EJepW9frZQDzYtNMuTJAmqNSnJw7+Uvf7/SbHdASrQdqGFqzGYfmeqKQAgT7seGeWPbkoCtnfBR0YMk76y7Ty8avzochFM8FtP/iSzvRlx+7BMRtFoiQreNfKa0I7xwi4M4aDp4FQi5GJqTogvrzzaIH34Ds3+3K+nedQqSsd639wN15ttcCMCSLUzpPtQAKKT+SmsMqM3IF/3APAaC33B+coNh7j7ZN3weQlRuLP8BQw3AskSupoxgqyjglqnBTlmMOM0EQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
    /// <summary>
    /// The signed manifest of the release this installer ships with, embedded at build time.
    /// </summary>
    public static string FallbackManifest() {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FallbackManifest.json"))
        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd().Trim();
    }
    public static void CheckSpace(string directory, long bytes) {
        DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(directory)));
        if (drive.AvailableFreeSpace < bytes)
            throw new IOException("磁盘空间不足：需要 " + bytes / 1048576 + " MB，可用 " + drive.AvailableFreeSpace / 1048576 + " MB");
    }
    /// <summary>
    /// Writes an Internet Shortcut to the client in the desktop and Start Menu folders; a null
    /// argument means the newest cached client or the user's own folder.
    /// </summary>
    public static void RepairShortcuts(string client, string desktop, string programs) {
        client = client ?? NewestClient();
        if (client == null || !File.Exists(client)) throw new FileNotFoundException("未找到已下载的客户端，请先完成安装");
        desktop = desktop ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (programs == null) programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        if (programs == "") programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs");
        string text = "[InternetShortcut]\r\nURL=" + new Uri(Path.GetFullPath(client)).AbsoluteUri + "\r\n";
        foreach (string folder in new[] { desktop, programs }) {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "速克远程.url"), text, Encoding.UTF8);
        }
    }
    /// <summary>
    /// The client exe of the highest version folder in the cache, or null when none is there.
    /// </summary>
    private static string NewestClient() {
        if (!Directory.Exists(CacheRoot)) return null;
        Version version;
        return Directory.GetDirectories(CacheRoot).Where(folder => Version.TryParse(Path.GetFileName(folder), out version))
            .OrderByDescending(folder => Version.Parse(Path.GetFileName(folder)))
            .Select(folder => Path.Combine(folder, "SKDesk-" + Path.GetFileName(folder) + "-x64-portable.exe")).FirstOrDefault(File.Exists);
    }
    public static string Diagnostics() {
        StringBuilder text = new StringBuilder();
        text.AppendLine("Installer: " + Assembly.GetExecutingAssembly().GetName().Version);
        text.AppendLine("OS: " + Environment.OSVersion + " 64-bit=" + Environment.Is64BitOperatingSystem);
        text.AppendLine("CLR: " + Environment.Version);
        text.AppendLine("Cache: " + CacheRoot);
        if (Directory.Exists(CacheRoot)) {
            foreach (string file in Directory.GetFiles(CacheRoot, "*", SearchOption.AllDirectories))
                text.AppendLine("  " + file.Substring(CacheRoot.Length + 1) + " " + new FileInfo(file).Length + " bytes");
        }
        text.AppendLine("Free: " + new DriveInfo(Path.GetPathRoot(Path.GetFullPath(CacheRoot))).AvailableFreeSpace / 1048576 + " MB");
        text.AppendLine("Log: " + SetupDiagnostics.LogPath);
        if (File.Exists(SetupDiagnostics.LogPath)) {
            string log;
            using (FileStream input = new FileStream(SetupDiagnostics.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(input, Encoding.UTF8)) log = reader.ReadToEnd();
            text.AppendLine(log.Length > 16384 ? log.Substring(log.Length - 16384) : log);
        }
        return text.ToString();
    }
}
}
