using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;

namespace RalroLor.Client.Tests;

public sealed class UpdateJobTests : IDisposable {
  static readonly string[] Game = [GameStore.PlayerName, "UnityPlayer.dll", "MonoBleedingEdge/EmbedRuntime/mono-2.0-bdwgc.dll", "Magic Soles Main Game_Data/Managed/Assembly-CSharp.dll", "Magic Soles Main Game_Data/resources.assets"];
  readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "RalroLorTests-" + Guid.NewGuid().ToString("N"))).FullName;
  readonly Dictionary<string, byte[]> site = new();
  readonly List<HttpRequestMessage> requests = new();
  /// <summary>
  /// Each read builds a new GameStore over the same folders, so checks see only what was written to
  /// disk.
  /// </summary>
  GameStore Store => new(root, Path.Combine(root, "home"));

  public void Dispose() => Directory.Delete(root, true);

  static byte[] Content(string path) => Encoding.UTF8.GetBytes("content of " + path);

  /// <summary>A zip of the archived files, and a manifest of the listed ones with the zip cut into two parts.</summary>
  static (byte[] Zip, GameManifest Manifest) Package(IEnumerable<string> archived, IEnumerable<string> listed) {
    var zip = new MemoryStream();
    using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
      foreach (var path in archived) using (var entry = archive.CreateEntry(path).Open()) entry.Write(Content(path), 0, Content(path).Length);
    // The split is Length / 2, so 1001 bytes give parts of 500 and 501. Serve cuts the served
    // parts at the same point, so their hashes match.
    var bytes = zip.ToArray(); var half = bytes.Length / 2;
    var parts = new[] { new PackagePart("game.zip.001", half, GameStore.Hash(bytes.Take(half).ToArray())), new PackagePart("game.zip.002", bytes.Length - half, GameStore.Hash(bytes.Skip(half).ToArray())) };
    var files = listed.Select(path => new PackageFile(path, Content(path).Length, GameStore.Hash(Content(path)))).ToArray();
    // The download size and hash cover the whole zip, while the total size sums the unpacked
    // files.
    return (bytes, new GameManifest(1, "2.1.0", GameStore.PlayerName, GameStore.Hash(bytes), bytes.Length, files.Sum(f => f.Size), parts, files));
  }

  /// <summary>Lays the release out as a build server does and returns the server that serves it.</summary>
  BuildServer Serve(Func<ServerRelease, ServerRelease>? change = null) {
    var (zip, manifest) = Package(Game, Game);
    var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonFiles.Options);
    site["/builds/releases/2.1.0/manifest.json"] = manifestBytes;
    site["/builds/releases/2.1.0/game.zip.001"] = zip.Take(zip.Length / 2).ToArray();
    site["/builds/releases/2.1.0/game.zip.002"] = zip.Skip(zip.Length / 2).ToArray();
    // latest.json names the manifest by the hash and length of the exact bytes served.
    var release = new ServerRelease(1, "2.1.0", "releases/2.1.0/manifest.json", GameStore.Hash(manifestBytes), manifestBytes.Length);
    // change edits only latest.json, leaving it disagreeing with the served manifest.
    site["/builds/latest.json"] = JsonSerializer.SerializeToUtf8Bytes(change?.Invoke(release) ?? release, JsonFiles.Options);
    return new BuildServer("https://builds.example.invalid/builds", new Handler(request => {
      requests.Add(request);
      return site.TryGetValue(request.RequestUri!.AbsolutePath, out var body) ? new(HttpStatusCode.OK) { Content = new ByteArrayContent(body) } : new(HttpStatusCode.NotFound);
    }), null, _ => Task.FromResult("job-token"));
  }

  [Fact]
  public async Task UpdateInstallsTheLatestReleaseWithTheToken() {
    var store = Store;
    using (var server = Serve()) Assert.True(await server.Update(store, null, default));
    Assert.Equal("2.1.0", store.Installed()?.Version);
    Assert.Equal("2.1.0", store.Current()?.Version);
    // The four requests are latest.json, the manifest and the two parts.
    Assert.Equal(4, requests.Count);
    Assert.All(requests, request => Assert.Equal("job-token", request.Headers.Authorization?.Parameter));
    // Once the same release is installed, Update reports false.
    using (var server = Serve()) Assert.False(await server.Update(store, null, default));
  }

  [Fact]
  public async Task UpdateRefusesAManifestOtherThanLatestNames() {
    // This hash does not match the served manifest, so the manifest must be refused.
    using var server = Serve(release => release with { ManifestSha256 = new string('0', 64) });
    await Assert.ThrowsAsync<InvalidDataException>(() => server.Update(Store, null, default));
  }

  [Fact]
  public async Task UpdateRefusesAPartThatFailsVerification() {
    using var server = Serve();
    // Flipping one bit in the second part makes its hash fail while its length stays right.
    site["/builds/releases/2.1.0/game.zip.002"][0] ^= 1;
    var error = await Assert.ThrowsAsync<InvalidDataException>(() => server.Update(Store, null, default));
    Assert.Contains("failed verification", error.Message);
    // A part that fails verification must leave no install recorded.
    Assert.Null(Store.Installed());
  }

  [Fact]
  public void ParseManifestRefusesAnUnsafePath() {
    // The "../" path is listed but not archived, so ParseManifest alone must refuse it before any
    // extraction.
    var (_, manifest) = Package(Game, [.. Game, "../outside.dll"]);
    Assert.Throws<InvalidDataException>(() => GameStore.ParseManifest(JsonSerializer.SerializeToUtf8Bytes(manifest, JsonFiles.Options)));
  }

  [Fact]
  public async Task ExtractRefusesAnUnlistedEntryAndAMissingFile() {
    // The first case archives a file the manifest omits; the second lists a file the zip lacks.
    foreach (var (archived, listed, error) in new (IEnumerable<string>, IEnumerable<string>, string)[] { ([.. Game, "extra.dll"], Game, "Unexpected entry"), (Game, [.. Game, "extra.dll"], "incomplete") }) {
      var (zip, manifest) = Package(archived, listed);
      var path = Path.Combine(root, Guid.NewGuid().ToString("N") + ".zip");
      File.WriteAllBytes(path, zip);
      var refusal = await Assert.ThrowsAsync<InvalidDataException>(() => GameStore.Extract(manifest, path, Path.Combine(root, Guid.NewGuid().ToString("N")), null, default));
      Assert.Contains(error, refusal.Message);
    }
  }
}
