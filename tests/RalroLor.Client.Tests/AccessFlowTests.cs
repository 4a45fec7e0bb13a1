using System.Net;
using System.Text;
using System.Text.Json;

namespace RalroLor.Client.Tests;

public sealed class AccessFlowTests : IDisposable {
  readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "RalroLorTests-" + Guid.NewGuid().ToString("N"))).FullName;

  public void Dispose() => Directory.Delete(root, true);

  [Fact]
  public async Task AccessSelfTestsPass() {
    var failures = new List<string>();
    // Failures are collected rather than thrown, so one run reports every failing self-test by
    // name.
    await AccessTests.Run(async (name, body) => {
      try { await body(); } catch (Exception ex) { failures.Add(name + ": " + ex.Message); }
    });
    Assert.True(failures.Count == 0, string.Join(Environment.NewLine, failures));
  }

  [Fact]
  public async Task LogoutSendsAccessTokenAndForgetsSession() {
    var store = new GameStore(root, Path.Combine(root, "home"));
    // The access ('a') and refresh ('r') tokens differ, so the header check below can tell them
    // apart. Expiries of 15 minutes and 30 days keep the session live.
    var session = new AccessSession(new string('a', 64), new string('r', 64), DateTimeOffset.UtcNow.AddMinutes(15).ToUnixTimeSeconds(), DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds(), "session", "Patron");
    var requests = new List<HttpRequestMessage>();
    // Every request, logout included, gets the same session JSON back.
    using (var access = new AccessService(store, new Handler(request => { requests.Add(request); return Json(session); }))) {
      await access.Redeem("DS-code");
      await access.Logout(default);
    }
    Assert.Equal("/api/v1/client/logout", requests.Last().RequestUri!.AbsolutePath);
    // Logout must carry the access token, not the refresh token.
    Assert.Equal(new string('a', 64), requests.Last().Headers.Authorization?.Parameter);
    // A fresh service over the same store reads only what was saved, so no session here means
    // logout removed it from disk.
    using var restarted = new AccessService(store, null);
    Assert.False(restarted.HasSession);
  }

  internal static HttpResponseMessage Json(object value) => new(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json") };
}

sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler {
  protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => Task.FromResult(respond(request));
}
