/*
 * Checks the agent's network paths against a FakeApi handler that answers by request path, body or
 * call name. The update test downloads one package and checks that only a matching SHA-256 digest
 * starts it. The pairing test checks that a one-time code yields credentials and a refused one
 * yields null. The usage test saves a paired state with five active minutes and runs two loop
 * ticks, so that a failed upload stays queued until the server accepts it.
 */
using System.Net;
using System.Security.Cryptography;

namespace EarnTime.Tests;

public class NetworkTests
{
    [Fact]
    public async Task An_update_runs_only_when_its_download_matches_the_digest()
    {
        // UpdateInstaller finds msiexec.exe through PATH; here that is the stand-in in stubs/.
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
        // The stubs folder goes first on PATH, so its msiexec.exe is found before any other.
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        var package = "package"u8.ToArray();
        // Any path but /missing.msi returns the same package bytes, so every manifest below
        // downloads identical content.
        var api = new FakeApi((request, _) => request.RequestUri!.AbsolutePath == "/missing.msi"
            ? new HttpResponseMessage(HttpStatusCode.NotFound)
            : new HttpResponseMessage { Content = new ByteArrayContent(package) });
        var folder = Directory.CreateTempSubdirectory("earntime-").FullName;
        var installer = new UpdateInstaller(new HttpClient(api), folder);
        UpdateManifest Manifest(string version, string file, string digest) => new(version, "http://updates/" + file, digest, 0, 0);
        // Upper-case hex, while the first manifest passes it lower-cased, so a Started result
        // shows the digest comparison ignores case.
        var digest = Convert.ToHexString(SHA256.HashData(package));

        Assert.Equal(UpdateOutcome.Started, await installer.InstallAsync(Manifest("1.1", "ok.msi", digest.ToLowerInvariant())));
        // The 404 for missing.msi gives DownloadFailed before any digest is checked.
        Assert.Equal(UpdateOutcome.DownloadFailed, await installer.InstallAsync(Manifest("1.2", "missing.msi", digest)));
        // Sixty-four characters, the length of a SHA-256 hex digest, that differ from the
        // package's digest, so the download is refused as the wrong file.
        Assert.Equal(UpdateOutcome.WrongFile, await installer.InstallAsync(Manifest("1.3", "ok.msi", new string('0', 64))));
        // No file is left behind after any of the three outcomes, including the started install.
        Assert.Empty(Directory.GetFiles(folder));
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task A_one_time_code_pairs_the_device_and_a_refused_code_gives_null()
    {
        // The code is read from the JSON body: "good" pairs, and any other code gets a 400.
        var api = new FakeApi((request, _) => request.Content!.ReadAsStringAsync().Result.Contains("\"code\":\"good\"")
            ? FakeApi.Json(new { deviceId = "dev-1", deviceToken = "token", panicSecret = "secret" })
            : new HttpResponseMessage(HttpStatusCode.BadRequest));
        var http = new HttpClient(api);

        var paired = await AgentApiClient.PairAsync(http, "http://api/", "good", "PC", "1.0", "os");

        Assert.Equal(new PairingResult("dev-1", "token", "secret"), paired);
        Assert.Null(await AgentApiClient.PairAsync(http, "http://api/", "used", "PC", "1.0", "os"));
        // Each recorded call is the method, the path under the base URL and the body, which here
        // carries the code and a fixed platform.
        Assert.Contains("POST agent/pair {\"code\":\"good\",\"platform\":\"windows\"", api.Calls[0]);
    }

    [Fact]
    public async Task Usage_that_fails_to_upload_stays_queued_until_the_server_takes_it()
    {
        using var temp = new TempState();
        var store = temp.Store();
        var today = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd");
        // Five active minutes today become the 300 seconds expected in the queued usage record.
        store.Save(new AgentState { DeviceId = "dev-1", DeviceToken = "token", LocalDate = today, ActiveMinutes = 5 });
        var accepted = false;
        // Usage uploads get 500 until accepted turns true and 200 after it, and every other call
        // gets 503.
        var api = new FakeApi((_, call) => call == "POST agent/usage"
            ? new HttpResponseMessage(accepted ? HttpStatusCode.OK : HttpStatusCode.InternalServerError)
            : new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
        var clock = new MonotonicClock();
        var loop = new AgentLoop(new AgentApiClient(new HttpClient(api), "http://api", "token"), store,
            new UsageTracker(() => clock.Elapsed, () => TimeSpan.Zero, today), clock, Grants.PublicKey, "dev-1", "1.0");
        var now = DateTimeOffset.UtcNow;
        loop.RestoreFromDisk(now);

        await loop.TickAsync(now, today, false);
        // The failed upload leaves exactly one record on disk.
        var queued = Assert.Single(store.Load().PendingUsage);
        accepted = true;
        await loop.TickAsync(now.AddMinutes(5), today, false);

        // The session id joins the device id and the local date, and EndedAt stays null for a day
        // still in progress.
        Assert.Equal(("dev-1:" + today, 300, null), (queued.ClientSessionId, queued.ActiveSeconds, queued.EndedAt));
        Assert.Empty(store.Load().PendingUsage);
        // Two uploads: the failed one and the retry that emptied the queue.
        Assert.Equal(2, api.Calls.Count(call => call.StartsWith("POST agent/usage")));
    }
}
