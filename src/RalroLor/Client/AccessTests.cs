/*
 * Runs, in a fixed order, a set of async checks against the launcher's access session and
 * build-download clients, using one temporary game store and a fake HTTP handler. Each check
 * passes through the caller's `test` callback as a name plus a body. The checks share `store`, so
 * later ones depend on files that earlier ones wrote or corrupted. The temporary folder is deleted
 * in `finally` even when a check throws.
 */
using System.Net;
using System.Text.Json;
using System.Security.Cryptography;

namespace RalroLor.Client;

static class AccessTests {
  /// <summary>
  /// Builds a canned response whose body is `value` serialized as UTF-8 JSON, with 200 unless
  /// another status is given.
  /// </summary>
  static HttpResponseMessage Json(object value, HttpStatusCode status = HttpStatusCode.OK) =>
    new(status) { Content = new StringContent(JsonSerializer.Serialize(value), System.Text.Encoding.UTF8, "application/json") };

  /// <summary>
  /// Tokens are 64 repeated letters so a check can search for them in the stored bytes; both
  /// expiries are Unix seconds (access in `minutes`, refresh in 30 days).
  /// </summary>
  static AccessSession Session(int minutes = 15) {
    var accessToken = new string('a', 64);
    var refreshToken = new string('r', 64);
    return new AccessSession(accessToken, refreshToken, DateTimeOffset.UtcNow.AddMinutes(minutes).ToUnixTimeSeconds(), DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds(), "session-test", "Test patron");
  }

  static void Assert(bool value, string message) {
    if (!value) throw new Exception(message);
  }

  /// <summary>
  /// Checks run one after another, and later ones rely on state left by earlier ones: the restart
  /// check reads the session the redeem check saved, and the corrupt-file check leaves no valid
  /// session behind it.
  /// </summary>
  internal static async Task Run(Func<string, Func<Task>, Task> test) {
    var root = Path.Combine(Path.GetTempPath(), "RalroLorAccessTests-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(root);
    var store = new GameStore(root, Path.Combine(root, "home"));
    try {
      await test("Activation required before any unauthenticated download", async () => {
        // The handler throws on any request, so the expected 401 has to come from the service
        // without any network call.
        using var access = new AccessService(store, new Handler(_ => throw new Exception("No request expected")));
        try {
          await access.Token();
          throw new Exception("Unauthenticated access accepted");
        } catch (AccessException ex) when (ex.Status == 401) { }
      });
      await test("Redeem code and protect tokens with Windows DPAPI", async () => {
        using var access = new AccessService(store, new Handler(async r => {
          Assert(r.RequestUri!.Scheme == "https", "HTTPS required");
          Assert(r.Headers.Authorization is null, "Redeem must not send another bearer token");
          var json = JsonDocument.Parse(await r.Content!.ReadAsStringAsync());
          Assert(json.RootElement.GetProperty("code").GetString() == "DS-test-code", "Code missing");
          // The installation ID sent with the code is expected to be 32 characters long.
          Assert(json.RootElement.GetProperty("deviceId").GetString()!.Length == 32, "Installation ID missing");
          return Json(Session(15));
        }));
        await access.Redeem("DS-test-code");
        Assert(access.HasSession, "Session not activated");
        var encrypted = File.ReadAllBytes(Path.Combine(store.Home, "Access", "session.dpapi"));
        Assert(!System.Text.Encoding.UTF8.GetString(encrypted).Contains(new string('a', 64)), "Token stored in plaintext");
        Assert(!File.ReadAllText(Path.Combine(store.Home, "Access", "device-id")).Contains("DS-test-code"), "Code persisted");
      });
      await test("Encrypted access survives a launcher restart", async () => {
        // A fresh service on the same store must load the session the previous check saved; the
        // handler answers every request with `ok = true`, so `Validate` succeeds.
        using var access = new AccessService(store, new Handler(_ => Task.FromResult(Json(new { ok = true }))));
        Assert(access.HasSession && access.DisplayName == "Test patron", "Encrypted session lost");
        Assert(await access.Token() == new string('a', 64), "Stored token differs");
        await access.Validate();
      });
      await test("Refresh uses refresh bearer and rotates stored tokens", async () => {
        // The access token expires 30 seconds from now, so the next instance's `Token()` is
        // expected to refresh rather than return the stored token.
        var near = Session() with { ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(30).ToUnixTimeSeconds() };
        // Redeeming through this instance only seeds the store with the near-expiry session for
        // the instance below.
        using var seeded = new AccessService(store, new Handler(_ => Task.FromResult(Json(near))));
        await seeded.Redeem("DS-fixture");
        using var access = new AccessService(store, new Handler(async request => {
          Assert(request.RequestUri!.AbsolutePath.EndsWith("/client/refresh"), "Expected refresh route");
          Assert(request.Headers.Authorization?.Parameter == new string('r', 64), "Wrong refresh credential");
          Assert((await request.Content!.ReadAsStringAsync()).Contains("deviceId"), "Refresh is not bound to installation");
          return Json(Session() with { AccessToken = new string('b', 64), RefreshToken = new string('s', 64) });
        }));
        Assert(await access.Token() == new string('b', 64), "Access token was not rotated");
      });
      await test("A revoked token cannot silently bypass server validation", async () => {
        // Every request gets a 403 body, and `Validate` must raise it as an `AccessException` with
        // status 403.
        using var access = new AccessService(store, new Handler(_ => Task.FromResult(Json(new { error = "membership_required", message = "Active membership required" }, HttpStatusCode.Forbidden))));
        try { await access.Validate(); throw new Exception("Revocation ignored"); } catch (AccessException ex) when (ex.Status == 403) { }
      });
      await test("Build downloads send an access token only to their configured HTTPS root", async () => {
        var requests = 0;
        using var server = new BuildServer("https://downloads.example.invalid/builds/", new Handler(request => {
          Assert(request.Headers.Authorization?.Scheme == "Bearer" && request.Headers.Authorization.Parameter == "fixture-token", "Protected request has no bearer");
          requests++;
          return Task.FromResult(Json(new ServerRelease(1, "fixture", "releases/fixture/manifest.json", new string('a', 64), 25)));
        }), null, _ => Task.FromResult("fixture-token"));
        await server.Latest();
        Assert(requests == 1, "Wrong request count");
        // An absolute URL, a protocol-relative URL and a parent-directory path must each fail with
        // `InvalidDataException`.
        foreach (var unsafePath in new[] { "https://evil.invalid/steal", "//evil.invalid/steal", "../secret" })
          try { server.Resolve(unsafePath); throw new Exception("Unsafe path accepted"); } catch (InvalidDataException) { }
      });
      await test("Corrupt saved access fails closed", () => {
        // Overwriting the saved session with plain text must leave the service without a session
        // instead of throwing; checks after this one run with no stored session.
        File.WriteAllText(Path.Combine(store.Home, "Access", "session.dpapi"), "not-encrypted");
        using var access = new AccessService(store, null);
        Assert(!access.HasSession, "Corrupt tokens accepted");
        return Task.CompletedTask;
      });
      await test("Access endpoint rejects HTTP downgrade", () => {
        var insecureRoot = Path.Combine(root, "http");
        Directory.CreateDirectory(insecureRoot);
        JsonFiles.Write(Path.Combine(insecureRoot, "RalroLor Client.json"), new ClientConfig("https://game.example/builds/", "Builds/MainGameBreastPhysics/Magic Soles Main Game.exe", false, "http://example.invalid/api/v1/"));
        try {
          using var _ = new AccessService(new GameStore(insecureRoot, Path.Combine(root, "http-home")), null);
          throw new Exception("HTTP access service accepted");
        } catch (InvalidDataException) { }
        return Task.CompletedTask;
      });
      await test("Access credentials cannot be sent to an unrelated download origin", () => {
        using var access = new AccessService(store, null);
        // The first URL must be accepted; an unrelated host and a plain-HTTP URL to a known host
        // must both be refused.
        Assert(access.AllowsBuildServer("https://updates.example/builds/"), "Configured origin was rejected");
        Assert(!access.AllowsBuildServer("https://unrelated.invalid/builds/"), "Unrelated host was allowed");
        Assert(!access.AllowsBuildServer("http://game.example/builds/"), "HTTP downgrade was allowed");
        return Task.CompletedTask;
      });
    } finally {
      // The temp directory is passed as the parent of `root`, so the deletion stays under the temp
      // folder.
      GameStore.SafeDelete(Path.GetTempPath(), root);
    }
  }
  /// <summary>
  /// Sends every outgoing request to the delegate, so checks can inspect requests and return canned
  /// responses without a network.
  /// </summary>
  sealed class Handler(Func<HttpRequestMessage, Task<HttpResponseMessage>> respond) : HttpMessageHandler {
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => respond(request);
  }
}
