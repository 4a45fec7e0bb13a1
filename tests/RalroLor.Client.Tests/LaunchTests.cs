using System.Diagnostics;

namespace RalroLor.Client.Tests;

public sealed class LaunchTests : IDisposable {
  readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "RalroLorTests-" + Guid.NewGuid().ToString("N"))).FullName;

  public void Dispose() => Directory.Delete(root, true);

  [Fact]
  public void LaunchStartsTheInstalledUpdateWithSeededPresets() {
    var store = new GameStore(root, Path.Combine(root, "home"));
    var game = Path.Combine(store.Home, "Versions", "update");
    // The game files sit under Versions/update, plus one default care preset that launch is
    // expected to copy into Data.
    foreach (var file in new[] { "UnityPlayer.dll", "MonoBleedingEdge/EmbedRuntime/mono-2.0-bdwgc.dll", "Magic Soles Main Game_Data/Managed/Assembly-CSharp.dll", "Magic Soles Main Game_Data/resources.assets", "Defaults/CarePresets/care.json" }) {
      Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(game, file))!);
      File.WriteAllText(Path.Combine(game, file), "{}");
    }
    // The player writes its arguments and preset folders into the log file, its last argument.
    var player = Path.Combine(game, GameStore.PlayerName);
    File.WriteAllText(player, "#!/bin/sh\nfor log; do :; done\necho \"$*\" > \"$log\"\nenv | grep -E '^(MAGIC_SOLES|RALROLOR)_' >> \"$log\"\n");
    // The fake player is a shell script, so it must be made executable; this needs a Unix-like
    // system.
    Process.Start("chmod", $"+x \"{player}\"")!.WaitForExit();
    // The state names the "update" folder, so launch runs the player written above.
    JsonFiles.Write(store.StatePath, new InstalledGame("2.1.0", "update", new string('a', 64)));
    using (var process = store.Launch(windowed: true)) process.WaitForExit();
    // Single() requires exactly one log file per launch.
    var log = File.ReadAllText(Directory.GetFiles(Path.Combine(store.Home, "Logs")).Single());
    // windowed: true must reach the player as "-screen-fullscreen 0".
    Assert.Contains("-screen-fullscreen 0", log);
    Assert.Contains("MAGIC_SOLES_PRESET_DIR=" + Path.Combine(store.Data, "CarePresets"), log);
    Assert.Contains("RALROLOR_GUILD_PRESET_DIR=" + Path.Combine(store.Data, "CharacterPresets"), log);
    Assert.True(File.Exists(Path.Combine(store.Data, "CarePresets", "care.json")));
  }
}
