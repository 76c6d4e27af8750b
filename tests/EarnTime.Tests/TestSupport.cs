using System.Buffers.Text;
using System.Net;
using System.Text;
using System.Text.Json;
using NSec.Cryptography;

namespace EarnTime.Tests;

/// <summary>A grant signing key of the tests' own, standing where the control API's would.</summary>
internal static class Grants
{
    private static readonly Key Signer = Key.Create(SignatureAlgorithm.Ed25519);

    public static readonly byte[] PublicKey = Signer.PublicKey.Export(KeyBlobFormat.RawPublicKey);

    public static GrantPayload Payload(string device = "dev-1", int min = 60, int cap = 120, string perm = "allowed",
        string[]? win = null, string tz = "Etc/UTC", DateTimeOffset? expires = null) =>
        new(device, "2026-12-14", min, cap, perm, win ?? [], tz, 0,
            (expires ?? DateTimeOffset.UtcNow.AddHours(1)).ToUnixTimeSeconds(), Guid.NewGuid().ToString());

    public static string Sign(GrantPayload payload)
    {
        var input = Base64Url.EncodeToString("""{"alg":"EdDSA"}"""u8) + "." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload));
        return input + "." + Base64Url.EncodeToString(SignatureAlgorithm.Ed25519.Sign(Signer, Encoding.UTF8.GetBytes(input)));
    }
}

/// <summary>The control API as an HttpMessageHandler: each test says how it answers.</summary>
internal sealed class FakeApi(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    private readonly List<string> _calls = [];

    /// <summary>"METHOD path" of every request so far, with its body when it had one.</summary>
    public string[] Calls { get { lock (_calls) { return [.. _calls]; } } }

    public static HttpResponseMessage Json(object? body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var call = $"{request.Method} {request.RequestUri!.AbsolutePath.TrimStart('/')}";
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        lock (_calls) { _calls.Add(call + " " + body); }
        return answer(request, call);
    }
}

/// <summary>A state file in a folder of its own, removed with the test.</summary>
internal sealed class TempState : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("earntime-").FullName;

    public string Path => System.IO.Path.Combine(_folder, "agent-state.dat");

    public AgentStateStore Store() => new(Path, new PassthroughProtector());

    public void Dispose() => Directory.Delete(_folder, recursive: true);
}
