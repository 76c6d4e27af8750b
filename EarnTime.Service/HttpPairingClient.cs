using System.Net.Http;
using EarnTime.Core;

namespace EarnTime.Service;

/// <summary>
/// Production pairing client: starts and polls pairing sessions through QrPairing over HTTP.
/// </summary>
public sealed class HttpPairingClient : IPairingClient
{
    private readonly HttpClient _http;
    private readonly string _apiUrl;
    private readonly string _agentVersion;
    private readonly string _osVersion;

    /// <summary>
    /// All four values are passed unchanged to QrPairing on every call; the HttpClient is shared,
    /// not owned or disposed here.
    /// </summary>
    public HttpPairingClient(HttpClient http, string apiUrl, string agentVersion, string osVersion)
    {
        _http = http;
        _apiUrl = apiUrl;
        _agentVersion = agentVersion;
        _osVersion = osVersion;
    }

    /// <inheritdoc />
    public Task<PairingSession?> StartAsync(string deviceName, string verifierHash, CancellationToken cancellationToken) =>
        QrPairing.StartAsync(_http, _apiUrl, deviceName, _agentVersion, _osVersion, verifierHash, cancellationToken);

    /// <inheritdoc />
    public Task<(PairingPollResult Result, PairingCredentials? Credentials)> PollAsync(string token, string verifier, CancellationToken cancellationToken) =>
        QrPairing.PollAsync(_http, _apiUrl, token, verifier, cancellationToken);
}

/// <summary>
/// Reading and writing pairing through the agent's state file.
/// </summary>
public sealed class AgentStatePairingStore : IPairingStore
{
    private readonly AgentStateStore _store;
    private readonly IAgentLogger _log;

    public AgentStatePairingStore(AgentStateStore store, IAgentLogger log)
    {
        _store = store;
        _log = log;
    }

    /// <inheritdoc />
    public bool IsPaired => _store.Load().IsPaired;

    /// <inheritdoc />
    public bool TrySave(PairingCredentials credentials)
    {
        try
        {
            // Read and write are separate steps, so this check narrows but does not close the
            // window for a concurrent writer.
            var current = _store.Load();
            // A pairing may have completed in the gap between IsPaired and here, and overwriting it
            // would switch the computer off an account it was already told was working.
            if (current.IsPaired)
            {
                _log.Warn("Refusing to replace an existing pairing with the one we just claimed");
                return false;
            }

            // The record is copied with only the pairing fields replaced, so other state in the
            // file is kept as loaded.
            _store.Save(current with
            {
                DeviceId = credentials.DeviceId,
                DeviceToken = credentials.DeviceToken,
                DeviceSecret = credentials.PanicSecret,
                ChildName = credentials.ChildName,
            });
            return true;
        }
        catch (Exception ex)
        {
            _log.Error("Could not write the pairing to the state file", ex);
            return false;
        }
    }
}
