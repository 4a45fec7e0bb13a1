/*
 * Keeps a per-device sign-in session for an HTTPS access service. Redeeming a code yields tokens,
 * which are stored encrypted with Windows data protection and reloaded at startup. Every call goes
 * through one JSON helper that turns a non-success reply into an AccessException carrying the
 * server's error code and message. Redeem, Token, Validate and Logout each hold a single-slot
 * semaphore, so they never run at the same time. Token, Validate and Logout also refresh the
 * access token when it is within 60 seconds of expiry. The stored session is encrypted with
 * entropy derived from the service root, so it cannot be read back under a different root.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace RalroLor.Client;

/// <summary>
/// ExpiresAt and RefreshExpiresAt are Unix times in seconds and are compared against the current
/// UTC clock.
/// </summary>
internal sealed record AccessSession(string AccessToken, string RefreshToken, long ExpiresAt, long RefreshExpiresAt, string SessionId, string DisplayName);

/// <summary>
/// Code holds the service's error identifier and Status the HTTP status; a Status of 401 during
/// refresh wipes the stored session.
/// </summary>
internal sealed class AccessException(string code, string message, int status) : IOException(message)
{
    internal string Code { get; } = code;
    internal int Status { get; } = status;
}

internal sealed class AccessService : IDisposable
{
    private readonly GameStore store;
    private readonly HttpClient http;
    /// <summary>
    /// Serializes the public session operations; Refresh assumes its caller already holds it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly string sessionPath;
    /// <summary>
    /// SHA-256 of the root URI, passed to DPAPI as entropy so the saved session only decrypts for
    /// this service address.
    /// </summary>
    private readonly byte[] entropy;
    private readonly Uri root;
    private AccessSession? session;
    internal string DeviceId { get; }
    internal bool HasSession => session != null;
    internal string DisplayName => session?.DisplayName ?? "Not activated";
    internal string AccountUrl => new Uri(root, "../../account/").AbsoluteUri;
    /// <summary>
    /// True only for absolute HTTPS addresses whose scheme, host and port all match the access
    /// root; a different port or host gives false.
    /// </summary>
    internal bool AllowsBuildServer(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out Uri? target) &&
        target.Scheme == Uri.UriSchemeHttps &&
        target.GetLeftPart(UriPartial.Authority) == root.GetLeftPart(UriPartial.Authority);

    internal AccessService(GameStore store, HttpMessageHandler? handler = null)
    {
        this.store = store;
        // The trailing slash makes relative paths such as client/redeem resolve beneath the
        // configured path instead of replacing its last segment; credentials, query and fragment
        // are rejected.
        if (!Uri.TryCreate(store.Config.AccessApiUrl.TrimEnd('/') + "/", UriKind.Absolute, out Uri? accessRoot) ||
            accessRoot.Scheme != Uri.UriSchemeHttps || accessRoot.UserInfo.Length != 0 ||
            accessRoot.Query.Length != 0 || accessRoot.Fragment.Length != 0)
        {
            throw new InvalidDataException("The access service must use HTTPS.");
        }
        root = accessRoot;
        // Redirects are not followed, and a reply larger than 64 KiB fails the request.
        http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(30),
            MaxResponseContentBufferSize = 64 * 1024
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("RalroLorClient/2.0");
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        string directory = Path.Combine(store.Home, "Access");
        Directory.CreateDirectory(directory);
        string identityPath = Path.Combine(directory, "device-id");
        // A stored device id is reused only if it is exactly 32 hex digits, matching Guid's N
        // format; otherwise a new one is generated and written.
        DeviceId = File.Exists(identityPath) ? File.ReadAllText(identityPath).Trim() : "";
        if (DeviceId.Length != 32 || !DeviceId.All(Uri.IsHexDigit))
        {
            DeviceId = Guid.NewGuid().ToString("N");
            File.WriteAllText(identityPath, DeviceId);
        }
        sessionPath = Path.Combine(directory, "session.dpapi");
        entropy = SHA256.HashData(Encoding.UTF8.GetBytes(root.AbsoluteUri));
        try
        {
            // A file of 64 KiB or more is ignored, which leaves the client with no session.
            if (File.Exists(sessionPath) && new FileInfo(sessionPath).Length is < 65536)
            {
                session = JsonSerializer.Deserialize<AccessSession>(WindowsSessionProtection.Transform(File.ReadAllBytes(sessionPath), entropy, false), JsonFiles.Options);
            }
            // A session whose refresh token has expired is removed from disk; when no session was
            // loaded, the lifted comparison is false and nothing is cleared.
            if (session?.RefreshExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) Clear();
        }
        catch (Exception exception) when (exception is IOException or CryptographicException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable, undecryptable or malformed file leaves the client unactivated instead
            // of failing construction.
            session = null;
        }
    }

    /// <summary>
    /// Builds the request URI relative to the service root, attaches an optional bearer token and
    /// JSON body, and deserializes a success body into T.
    /// </summary>
    private async Task<T> Request<T>(string path, HttpMethod method, object? data, string? token, CancellationToken ct)
    {
        using HttpRequestMessage request = new(method, new Uri(root, path));
        if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (data != null) request.Content = JsonContent.Create(data);
        using HttpResponseMessage response = await http.SendAsync(request, ct);
        byte[] bytes = await response.Content.ReadAsByteArrayAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            // These defaults remain when the error body is not JSON or lacks string error and
            // message properties.
            string code = "access_unavailable", message = "The access service is unavailable. Please try again later.";
            try
            {
                using JsonDocument error = JsonDocument.Parse(bytes);
                code = error.RootElement.GetProperty("error").GetString() ?? code;
                message = error.RootElement.GetProperty("message").GetString() ?? message;
            }
            catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException) { }
            throw new AccessException(code, message, (int)response.StatusCode);
        }
        // A body of JSON null raises an exception instead of returning a null result.
        return JsonSerializer.Deserialize<T>(bytes, JsonFiles.Options) ?? throw new InvalidDataException("The access service returned an empty response.");
    }

    private void Save(AccessSession value)
    {
        // Rejects tokens shorter than 32 characters and any access expiry not in the future before
        // anything is written.
        if (value.AccessToken.Length < 32 || value.RefreshToken.Length < 32 || value.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            throw new InvalidDataException("The access service returned an invalid session.");
        byte[] protectedData = WindowsSessionProtection.Transform(JsonSerializer.SerializeToUtf8Bytes(value, JsonFiles.Options), entropy, true);
        // Writing to a temporary file and then moving it over the target keeps the previous
        // session file intact if the write fails.
        string temporary = sessionPath + ".tmp";
        File.WriteAllBytes(temporary, protectedData);
        File.Move(temporary, sessionPath, true);
        // The in-memory session changes only after the file has been replaced.
        session = value;
    }

    /// <summary>
    /// Takes no semaphore; it is called from the constructor and from inside methods that already
    /// hold the gate.
    /// </summary>
    internal void Clear()
    {
        session = null;
        if (File.Exists(sessionPath)) File.Delete(sessionPath);
    }

    internal async Task Redeem(string code, CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        // Sends no bearer token; it posts the trimmed code, the device id and the machine name,
        // and the reply becomes the new saved session.
        try { Save(await Request<AccessSession>("client/redeem", HttpMethod.Post, new { code = code.Trim(), deviceId = DeviceId, deviceName = Environment.MachineName }, null, ct)); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Must be called with the gate held. A 401 reply means the refresh token was refused, so the
    /// local session is wiped before the exception is rethrown; other failures keep it.
    /// </summary>
    private async Task Refresh(CancellationToken ct)
    {
        if (session == null) throw new AccessException("activation_required", "Choose Activate access and enter your personal code.", 401);
        try { Save(await Request<AccessSession>("client/refresh", HttpMethod.Post, new { deviceId = DeviceId }, session.RefreshToken, ct)); }
        catch (AccessException exception) when (exception.Status == 401) { Clear(); throw; }
    }

    internal async Task<string> Token(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            if (session == null) throw new AccessException("activation_required", "Choose Activate access and enter your personal code.", 401);
            // Refreshes once 60 seconds or less remain; at a current time of 1000, an ExpiresAt of
            // 1060 triggers a refresh and 1061 does not.
            if (session.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60) await Refresh(ct);
            return session.AccessToken;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Confirms the session with the server; a 401 on the first check leads to one refresh and one
    /// retry, and a failure of the retry propagates.
    /// </summary>
    internal async Task Validate(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            if (session == null) throw new AccessException("activation_required", "Activate this client with your personal access code.", 401);
            if (session.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60) await Refresh(ct);
            try { await Request<JsonElement>("client/session", HttpMethod.Get, null, session.AccessToken, ct); }
            catch (AccessException exception) when (exception.Status == 401)
            {
                // If this refresh also gets a 401, the session is cleared and that exception
                // propagates before the retry runs.
                await Refresh(ct);
                await Request<JsonElement>("client/session", HttpMethod.Get, null, session.AccessToken, ct);
            }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Ends the server-side session when one exists, then clears local state; if the server call
    /// throws, Clear is skipped and the session stays.
    /// </summary>
    internal async Task Logout(CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            if (session != null)
            {
                if (session.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60) await Refresh(ct);
                await Request<JsonElement>("client/logout", HttpMethod.Post, new { }, session.AccessToken, ct);
            }
            Clear();
        }
        finally { gate.Release(); }
    }

    public void Dispose() => http.Dispose();
}

/// <summary>
/// Wraps the Windows DPAPI calls that encrypt or decrypt a byte array with caller-supplied entropy.
/// </summary>
internal static class WindowsSessionProtection
{
    /// <summary>
    /// Mirrors the native DATA_BLOB layout: a byte count followed by a pointer to the bytes.
    /// </summary>
    private struct Blob { internal int Length; internal nint Data; }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob input, string description, ref Blob entropy, nint reserved, nint prompt, int flags, out Blob output);
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref Blob input, out nint description, ref Blob entropy, nint reserved, nint prompt, int flags, out Blob output);
    [DllImport("kernel32.dll")] private static extern nint LocalFree(nint memory);

    /// <summary>
    /// Copies both arrays into unmanaged memory, calls the protect or unprotect API, and copies the
    /// native output back; flag 1 forbids any UI prompt.
    /// </summary>
    internal static byte[] Transform(byte[] bytes, byte[] entropy, bool encrypt)
    {
        Blob input = new() { Length = bytes.Length, Data = Marshal.AllocHGlobal(bytes.Length) };
        Blob salt = new() { Length = entropy.Length, Data = Marshal.AllocHGlobal(entropy.Length) };
        Blob output = new();
        nint description = IntPtr.Zero;
        try
        {
            Marshal.Copy(bytes, 0, input.Data, bytes.Length);
            Marshal.Copy(entropy, 0, salt.Data, entropy.Length);
            bool ok = encrypt
                ? CryptProtectData(ref input, null, ref salt, IntPtr.Zero, IntPtr.Zero, 1, out output)
                : CryptUnprotectData(ref input, out description, ref salt, IntPtr.Zero, IntPtr.Zero, 1, out output);
            // Wrong entropy or corrupted bytes end here; the AccessService constructor treats the
            // resulting CryptographicException as having no session.
            if (!ok) throw new CryptographicException("Windows could not protect or read this client session.");
            byte[] result = new byte[output.Length];
            Marshal.Copy(output.Data, result, 0, result.Length);
            return result;
        }
        finally
        {
            // The inputs were allocated here with AllocHGlobal, while the output and description
            // were allocated by Windows and are freed with LocalFree.
            Marshal.FreeHGlobal(input.Data); Marshal.FreeHGlobal(salt.Data);
            if (output.Data != IntPtr.Zero) LocalFree(output.Data);
            if (description != IntPtr.Zero) LocalFree(description);
        }
    }
}
