/*
 * Installs and launches a game from a per-user home folder, and picks which copy of the game to
 * run. Install downloads and hash-checks each part of a split release, joins the parts into one
 * archive and checks that hash too. Extract then unpacks into a staging folder, checking every
 * entry against the manifest, before the folder is moved into place and recorded in the state
 * file. Current reads that record through Installed and falls back to the bundled copy under Root;
 * Launch uses Current. ParseManifest should run first, because Install relies on its size and path
 * checks.
 */
using System.IO.Compression;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
namespace RalroLor.Client;
internal sealed class GameStore
{
    internal const string PlayerName = "Magic Soles Main Game.exe";
    internal string Home { get; }
    internal string Root { get; }
    internal ClientConfig Config { get; }
    internal string Data => Path.Combine(Home, "UserData");
    internal string StatePath => Path.Combine(Home, "installed.json");
    internal GameStore(string root, string? home = null)
    {
        Root = Path.GetFullPath(root);
        // Without an explicit home, state goes under LocalApplicationData; creating the folder
        // here means later code can write into Home directly.
        Home = home ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalroLor", "Client");
        // Without a config file next to root, built-in defaults are used, and the bundled copy is
        // not preferred.
        Config = File.Exists(Path.Combine(root, "RalroLor Client.json")) ? JsonFiles.Read<ClientConfig>(Path.Combine(root, "RalroLor Client.json")) : new("https://updates.example/builds/", "Builds/MainGameBreastPhysics/Magic Soles Main Game.exe", false, "https://updates.example/api/v1/");
        Directory.CreateDirectory(Home);
    }
    internal static string Target(string root, string relative)
    {
        // Blocks blank, rooted, drive-qualified or backslash paths, and any empty, ".", or ".."
        // segment. It also blocks segments ending in a dot or space, which Windows would trim, and
        // segments with invalid file-name characters; "bin/../x" fails on "..".
        if (string.IsNullOrWhiteSpace(relative) || relative.Contains(':') || relative.Contains('\\') || relative.StartsWith('/') || relative.Split('/').Any(p => p is "" or "." or ".." || p.EndsWith('.') || p.EndsWith(' ') || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)) throw new InvalidDataException("Unsafe package path.");
        // The trailing separator stops a sibling such as "Versions2" from passing the prefix test
        // meant for "Versions".
        var parent = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(parent, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Package path escapes the installation.");
        return full;
    }
    /// <summary>
    /// A directory counts as playable only when these five files exist: the executable, the Unity
    /// player, the Mono runtime, the managed game assembly and the resources file.
    /// </summary>
    internal static bool Ready(string directory) => File.Exists(Path.Combine(directory, PlayerName)) && File.Exists(Path.Combine(directory, "UnityPlayer.dll")) && File.Exists(Path.Combine(directory, "MonoBleedingEdge", "EmbedRuntime", "mono-2.0-bdwgc.dll")) && File.Exists(Path.Combine(directory, "Magic Soles Main Game_Data", "Managed", "Assembly-CSharp.dll")) && File.Exists(Path.Combine(directory, "Magic Soles Main Game_Data", "resources.assets"));
    /// <summary>
    /// Any read, parse, path or access failure returns null instead of throwing, so a missing or
    /// corrupt state file means no installed update. A recorded directory that is no longer
    /// complete also returns null.
    /// </summary>
    internal InstalledGame? Installed() { try { var g = JsonFiles.Read<InstalledGame>(StatePath); return Ready(Target(Path.Combine(Home, "Versions"), g.Directory)) ? g : null; } catch (Exception e) when (e is IOException or InvalidDataException or JsonException or ArgumentException or UnauthorizedAccessException) { return null; } }
    /// <summary>Prefers the bundled Main Game when the configuration asks for it, then the installed update,
    /// then the bundled Main Game as a fallback.</summary>
    internal (string Directory, string Version)? Current()
    {
        // LocalPlayer is the bundled executable's path relative to Root; its containing directory
        // is what gets checked and run.
        var local = Path.GetFullPath(Path.Combine(Root, Config.LocalPlayer));
        if (Config.PreferLocalPlayer && Ready(Path.GetDirectoryName(local)!)) return (Path.GetDirectoryName(local)!, "Local Main Game");
        if (Installed() is { } g) return (Target(Path.Combine(Home, "Versions"), g.Directory), g.Version);
        return Ready(Path.GetDirectoryName(local)!) ? (Path.GetDirectoryName(local)!, "Local Main Game") : null;
    }
    /// <summary>
    /// Runs Current again, which rereads the state file, then compares full executable paths
    /// without case.
    /// </summary>
    internal bool UsingLocalPlayer { get { var v = Current(); return v is not null && string.Equals(Path.GetFullPath(Path.Combine(v.Value.Directory, PlayerName)), Path.GetFullPath(Path.Combine(Root, Config.LocalPlayer)), StringComparison.OrdinalIgnoreCase); } }
    internal static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    /// <summary>
    /// Streams the file asynchronously with a 1 MiB buffer, so large parts are never loaded whole;
    /// the output is lower-case hex like Hash.
    /// </summary>
    internal static async Task<string> HashFile(string path, CancellationToken ct) { using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true); return Convert.ToHexString(await SHA256.HashDataAsync(input, ct)).ToLowerInvariant(); }
    /// <summary>
    /// 64 characters is the hex length of a SHA-256 digest; IsHexDigit accepts both cases.
    /// </summary>
    internal static bool IsHash(string? hash) => hash is { Length: 64 } && hash.All(Uri.IsHexDigit);
    /// <summary>Hex digests match without case, so a server may send them in upper case.</summary>
    internal static bool SameHash(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    internal static GameManifest ParseManifest(byte[] bytes)
    {
        var m = JsonSerializer.Deserialize<GameManifest>(bytes, JsonFiles.Options) ?? throw new InvalidDataException("Empty release manifest.");
        // The package is accepted only for schema 1 and this exact executable name. It needs 1 to
        // 99 parts and 1 to 19,999 files.
        if (m.Schema != 1 || string.IsNullOrWhiteSpace(m.Version) || m.Player != PlayerName || !IsHash(m.ArchiveSha256) || m.ArchiveBytes <= 0 || m.UnpackedBytes <= 0 || m.Parts is null || m.Parts.Length is <= 0 or >= 100 || m.Files is null || m.Files.Length is <= 0 or >= 20000) throw new InvalidDataException("Unsupported game package.");
        // Part sizes must be positive, while file sizes may be zero. Part sizes must add up to
        // ArchiveBytes and file sizes to UnpackedBytes. Part names must be bare file names, and
        // names and paths must be unique ignoring case.
        if (m.Parts.Any(p => p.Size <= 0 || !IsHash(p.Sha256) || p.Name != Path.GetFileName(p.Name) || p.Name.Contains('/') || p.Name.Contains('\\')) || m.Files.Any(f => f.Size < 0 || !IsHash(f.Sha256)) || m.Parts.Sum(p => p.Size) != m.ArchiveBytes || m.Files.Sum(f => f.Size) != m.UnpackedBytes || m.Parts.Select(p => p.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != m.Parts.Length || m.Files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != m.Files.Length) throw new InvalidDataException("Invalid game inventory.");
        // The temp folder serves only as a base for Target's checks and the results are discarded,
        // so an unsafe path fails here before anything is downloaded.
        foreach (var file in m.Files) Target(Path.GetTempPath(), file.Path);
        return m;
    }
    internal async Task Install(GameManifest manifest, byte[] manifestBytes, Func<PackagePart, string, Action<long>, CancellationToken, Task> download, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        // The id is the first 20 hex characters of the manifest hash, so the same manifest reuses
        // its download folder across runs. The random staging suffix keeps separate attempts
        // apart.
        var manifestHash = Hash(manifestBytes); var id = manifestHash[..20]; var versions = Path.Combine(Home, "Versions"); Directory.CreateDirectory(versions); var final = Target(versions, id); var staging = Target(versions, id + ".staging-" + Guid.NewGuid().ToString("N")); var downloads = Path.Combine(Home, "Downloads", id); Directory.CreateDirectory(downloads); var archive = Path.Combine(downloads, "game.zip");
        // Space is needed for the parts plus the joined archive, the unpacked files and a 256 MiB
        // margin. A 2 GiB archive with 5 GiB unpacked needs 4 + 5 + 0.25 = 9.25 GiB. checked turns
        // overflow into an exception.
        var required = checked(manifest.ArchiveBytes * 2 + manifest.UnpackedBytes + 256L * 1024 * 1024);
        if (new DriveInfo(Path.GetPathRoot(Home)!).AvailableFreeSpace < required) throw new IOException($"Free at least {required / 1_073_741_824.0:F1} GB on {Path.GetPathRoot(Home)} to install this update.");
        try
        {
            long completed = 0;
            foreach (var part in manifest.Parts)
            {
                ct.ThrowIfCancellationRequested(); var target = Target(downloads, part.Name);
                // A part already on disk with the right size and hash is reused, which lets an
                // interrupted install resume.
                if (!(File.Exists(target) && new FileInfo(target).Length == part.Size && SameHash(await HashFile(target, ct), part.Sha256)))
                {
                    // The callback reports bytes within the current part, and earlier parts are
                    // added on top. Downloading fills 0 to 0.65 of the bar: with a 100 MB archive,
                    // 40 MB done and 10 MB into the current part, the bar shows 0.5 × 0.65 =
                    // 0.325.
                    var temp = target + ".partial"; await download(part, temp, count => progress?.Report(new($"Downloading update · {(completed + count) / 1_048_576.0:F0} / {manifest.ArchiveBytes / 1_048_576.0:F0} MB", (double)(completed + count) / manifest.ArchiveBytes * .65)), ct);
                    // Only a part that passes the size and hash checks is renamed to the final
                    // part name.
                    if (new FileInfo(temp).Length != part.Size || !SameHash(await HashFile(temp, ct), part.Sha256)) throw new InvalidDataException("The download failed verification. Try Check updates again.");
                    File.Move(temp, target, true);
                }
                completed += part.Size;
            }
            // Parts are joined in manifest order; any other order would change the archive hash
            // checked next.
            progress?.Report(new("Checking download…", .68)); using (var output = new FileStream(archive, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, true)) foreach (var part in manifest.Parts) { using var input = File.OpenRead(Target(downloads, part.Name)); await input.CopyToAsync(output, ct); }
            if (!SameHash(await HashFile(archive, ct), manifest.ArchiveSha256)) throw new InvalidDataException("The game archive failed verification.");
            await Extract(manifest, archive, staging, progress, ct); ct.ThrowIfCancellationRequested();
            // Directory.Move fails when the destination exists, so a manifest that is already
            // installed gets a new folder with an 8-character suffix.
            if (Directory.Exists(final)) final = Target(versions, id + "-" + Guid.NewGuid().ToString("N")[..8]);
            // The state file is written only after the move, so Installed never points at a
            // half-built folder. Downloads are deleted only after the state is saved.
            Directory.Move(staging, final); File.WriteAllBytes(Path.Combine(final, "client-manifest.json"), manifestBytes); JsonFiles.Write(StatePath, new InstalledGame(manifest.Version, Path.GetFileName(final), manifestHash)); progress?.Report(new("Up to date. Ready to play.", 1)); SafeDelete(Path.Combine(Home, "Downloads"), downloads);
        }
        finally { if (Directory.Exists(staging)) SafeDelete(versions, staging); }
    }
    internal static async Task Extract(GameManifest manifest, string archivePath, string stage, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(stage);
        // found catches duplicate entries, and expected lets the final count show that every
        // listed file appeared.
        var expected = manifest.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase); var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var archive = ZipFile.OpenRead(archivePath); long done = 0;
        // The high 16 bits of the external attributes hold Unix mode bits, where file type 0xA000
        // marks a symbolic link. CreateNew fails on any existing file. Extraction fills 0.72 to
        // 0.99 of the bar.
        foreach (var e in archive.Entries) { ct.ThrowIfCancellationRequested(); if (!expected.TryGetValue(e.FullName, out var file) || !found.Add(e.FullName) || file.Size != e.Length || (e.ExternalAttributes >> 16 & 0xF000) == 0xA000) throw new InvalidDataException("Unexpected entry in the game archive."); var target = Target(stage, file.Path); Directory.CreateDirectory(Path.GetDirectoryName(target)!); using (var input = e.Open()) using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, true)) await input.CopyToAsync(output, ct); if (!SameHash(await HashFile(target, ct), file.Sha256)) throw new InvalidDataException("Damaged game file: " + file.Path); done += file.Size; progress?.Report(new("Installing verified game files…", .72 + .27 * done / manifest.UnpackedBytes)); }
        if (found.Count != expected.Count || !Ready(stage)) throw new InvalidDataException("The game package is incomplete.");
    }
    internal static void SafeDelete(string parent, string child)
    {
        var root = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; var full = Path.GetFullPath(child);
        // A reparse point is refused, so the recursive delete never follows a junction or link out
        // of client storage.
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new IOException("Refusing to delete outside client storage.");
        Directory.Delete(full, true);
    }
    internal void SeedUserData(string gameDirectory)
    {
        // Each preset kind has two sources: the bundled folders under Root, then the Defaults
        // folder inside the game directory.
        foreach (var (source,name) in new[] { (Path.Combine(Root,"Builds","MainGame","LucyCarePresets"),"CarePresets"), (Path.Combine(Root,"Builds","MainGame","CharacterPresets"),"CharacterPresets"), (Path.Combine(Root,"SceneStudio","Scenes"),"Scenes"), (Path.Combine(gameDirectory,"Defaults","CarePresets"),"CarePresets"), (Path.Combine(gameDirectory,"Defaults","CharacterPresets"),"CharacterPresets"), (Path.Combine(gameDirectory,"Defaults","Scenes"),"Scenes") })
        {
            var destination = Path.Combine(Data,name); Directory.CreateDirectory(destination);
            // Only JSON files are copied, and existing files are never overwritten. User edits
            // survive, and on a name clash the earlier source wins.
            if (!Directory.Exists(source)) continue; foreach (var presetSource in Directory.EnumerateFiles(source,"*.json")) { var preset = Path.Combine(destination,Path.GetFileName(presetSource)); if (!File.Exists(preset)) File.Copy(presetSource,preset); }
        }
    }
    internal Process Launch(bool windowed = false)
    {
        var current = Current(); if (current is null) throw new IOException("Install Main Game before starting.");
        // User data is seeded only for an installed update, because the bundled copy reads its
        // presets straight from Root.
        var gameDirectory = current.Value.Directory; var local = UsingLocalPlayer; if (!local) SeedUserData(gameDirectory);
        var logs = Path.Combine(Home, "Logs"); Directory.CreateDirectory(logs); var startInfo = new ProcessStartInfo(Path.Combine(gameDirectory, PlayerName)) { WorkingDirectory = gameDirectory, UseShellExecute = false };
        // windowed sets the fullscreen flag to 0. The UTC timestamp, down to milliseconds, gives
        // each launch its own log file.
        foreach (var argument in new[] { "-force-d3d11", "-screen-fullscreen", windowed ? "0" : "1", "-window-mode", "borderless", "-logFile", Path.Combine(logs, "main-game-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + ".log") }) startInfo.ArgumentList.Add(argument);
        // These variables point the game at the bundled preset folders or at the seeded user-data
        // copies, matching the choice made above.
        startInfo.Environment["MAGIC_SOLES_PRESET_DIR"] = local ? Path.Combine(Root,"Builds","MainGame","LucyCarePresets") : Path.Combine(Data,"CarePresets");
        startInfo.Environment["RALROLOR_GUILD_PRESET_DIR"] = local ? Path.Combine(Root,"Builds","MainGame","CharacterPresets") : Path.Combine(Data,"CharacterPresets");
        startInfo.Environment["MAGIC_SOLES_SCENE_CONFIG_DIR"] = local ? Path.Combine(Root,"SceneStudio","Scenes") : Path.Combine(Data,"Scenes");
        // Process.Start can return null, and that is turned into an IOException.
        return Process.Start(startInfo) ?? throw new IOException("Windows could not start Main Game.");
    }
}
