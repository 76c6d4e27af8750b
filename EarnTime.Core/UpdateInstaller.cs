using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace EarnTime.Core;

/// <summary>How an attempt to install an update ended.</summary>
public enum UpdateOutcome { Started, DownloadFailed, WrongFile, InstallFailed }

/// <summary>Why an update offer was refused.</summary>
public enum UpdateRejection { None }

/// <summary>
/// What the manager has to tell a device about the version it should be running.
/// </summary>
/// <param name="Version">Dotted numbers.</param>
/// <param name="Url">The package itself.</param>
/// <param name="Sha256">Hex. A download whose digest disagrees is deleted unrun.</param>
/// <param name="IssuedAt">Whole seconds.</param>
/// <param name="ExpiresAt">Whole seconds.</param>
public sealed record UpdateManifest(string Version, string Url, string Sha256, long IssuedAt, long ExpiresAt)
{
    [JsonPropertyName("ver")]
    public string Version { get; init; } = Version;

    [JsonPropertyName("url")]
    public string Url { get; init; } = Url;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = Sha256;

    [JsonPropertyName("iat")]
    public long IssuedAt { get; init; } = IssuedAt;

    [JsonPropertyName("exp")]
    public long ExpiresAt { get; init; } = ExpiresAt;
}

public sealed record UpdateOffer(UpdateManifest? Manifest, UpdateRejection Rejection)
{
    /// <summary>
    /// True only when nothing rejected the offer and a manifest is present.
    /// </summary>
    public bool Valid => Rejection == UpdateRejection.None && Manifest is not null;
}

/// <summary>
/// Downloads the installer a manifest names, checks it against the manifest's digest, and runs it.
/// </summary>
/// <remarks>
/// A download that fails or does not match its digest is deleted and never run.
/// </remarks>
public sealed class UpdateInstaller
{
    private readonly HttpClient _http;
    private readonly string _directory;
    private readonly Action<string, Exception?> _log;

    public UpdateInstaller(HttpClient http, string directory, Action<string, Exception?>? log = null)
    {
        _http = http;
        _directory = directory;
        _log = log ?? ((_, _) => { });
    }

    /// <summary>The machine-wide directory an installer is downloaded to.</summary>
    public static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EarnTime", "updates");

    public async Task<UpdateOutcome> InstallAsync(UpdateManifest manifest, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        Directory.CreateDirectory(_directory);

        // One file per version.
        string file = Path.Combine(_directory, $"earntime-{manifest.Version}.msi");

        try
        {
            using HttpResponseMessage response =
                await _http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                _log($"Update download refused with {(int)response.StatusCode}", null);
                return UpdateOutcome.DownloadFailed;
            }

            // File.Create truncates any earlier download of the same version, so a partial file
            // from a failed attempt is overwritten.
            await using (FileStream target = File.Create(file))
            {
                await response.Content.CopyToAsync(target, cancellationToken);
            }
        }
        catch (Exception exception) when (
            exception is HttpRequestException or IOException or TaskCanceledException)
        {
            _log("Update download failed", exception);
            Forget(file);
            return UpdateOutcome.DownloadFailed;
        }

        // The digest is checked on the file as saved, after the stream is closed, so the bytes
        // hashed are the bytes msiexec will read.
        if (!await MatchesAsync(file, manifest.Sha256, cancellationToken))
        {
            _log($"Update package did not match its digest; discarded ({manifest.Version})", null);
            Forget(file);
            return UpdateOutcome.WrongFile;
        }

        return Run(file, manifest.Version);
    }

    /// <summary>
    /// Runs msiexec quietly and without a restart, waiting up to ten minutes for it to finish.
    /// </summary>
    private UpdateOutcome Run(string file, string version)
    {
        try
        {
            ProcessStartInfo start = new()
            {
                FileName = "msiexec.exe",
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // ArgumentList quotes each entry itself, so a path with spaces reaches msiexec as one
            // argument.
            start.ArgumentList.Add("/i");
            start.ArgumentList.Add(file);
            start.ArgumentList.Add("/qn");
            start.ArgumentList.Add("/norestart");

            using Process? process = Process.Start(start);
            if (process is null)
            {
                _log("msiexec did not start", null);
                return UpdateOutcome.InstallFailed;
            }

            // A stuck installer must not be waited on forever.
            process.WaitForExit(TimeSpan.FromMinutes(10));
            // An installer still running after ten minutes is reported with exit code -1 and left
            // running; its file is kept.
            if (!process.HasExited || process.ExitCode != 0)
            {
                _log($"msiexec returned {(process.HasExited ? process.ExitCode : -1)} for {version}", null);
                return UpdateOutcome.InstallFailed;
            }

            // The package is deleted only after a successful install; a failed install leaves it
            // for inspection or retry.
            Forget(file);
            return UpdateOutcome.Started;
        }
        catch (Exception exception)
        {
            _log("msiexec could not be started", exception);
            return UpdateOutcome.InstallFailed;
        }
    }

    private static async Task<bool> MatchesAsync(string file, string expected, CancellationToken token)
    {
        try
        {
            await using FileStream stream = File.OpenRead(file);
            byte[] digest = await SHA256.HashDataAsync(stream, token);
            // Hex case is ignored; an empty or malformed expected digest never matches, so the
            // file is discarded.
            return string.Equals(Convert.ToHexString(digest), expected, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static void Forget(string file)
    {
        try
        {
            // Called after failures too, where the file may never have been created.
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be deleted is left behind.
        }
    }
}
