/*
 * Shows the pairing screen by starting a separate overlay process with command-line arguments that
 * carry the link and device name, and hands the current link, or null, to a callback. ShowCode and
 * ShowNoCode both go through Show. Show leaves a running overlay alone and starts a new one at
 * most once every ten seconds. An overlay that exits on its own is taken as dismissed by the
 * child, and after that Show never starts one again. Complete stops all later showing, while Close
 * stops a running overlay and lets the next Show start at once.
 */
using System.Diagnostics;
using EarnTime.Core;

namespace EarnTime.Service;

/// <summary>
/// Shows the pairing screen as a process in the child's session, starting it on demand, since
/// the agent itself runs in the service session and cannot draw over the child's desktop.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class OverlayPairingScreen : IPairingScreen, IDisposable
{
    private readonly string _deviceName;
    private readonly IAgentLogger _log;
    private readonly Action<string?> _publishLink;
    private readonly Func<string, IPairingOverlayProcess?> _launch;
    private readonly Func<DateTimeOffset> _now;
    private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(10);
    private IPairingOverlayProcess? _overlay;
    private bool _dismissed;
    private bool _completed;
    /// <summary>
    /// MinValue lets the first Show start the overlay without waiting for the retry interval.
    /// </summary>
    private DateTimeOffset _attemptedAt = DateTimeOffset.MinValue;

    public OverlayPairingScreen(string deviceName, IAgentLogger log, Action<string?>? publishLink = null)
        : this(deviceName, log, publishLink, arguments =>
            {
                var started = UserSessionLauncher.Start(
                    Path.Combine(AppContext.BaseDirectory, "EarnTime.Overlay.exe"), arguments);
                // A null result means nothing was started, so _overlay stays null and Show tries
                // again after the interval.
                return started is null ? null : new PairingOverlayProcess(started);
            }, () => DateTimeOffset.UtcNow)
    {
    }

    internal OverlayPairingScreen(
        string deviceName, IAgentLogger log, Action<string?>? publishLink,
        Func<string, IPairingOverlayProcess?> launch, Func<DateTimeOffset> now)
    {
        // Quotes are removed so the name cannot end the quoted --device argument early.
        _deviceName = deviceName.Replace("\"", string.Empty);
        _log = log;
        _publishLink = publishLink ?? (_ => { });
        _launch = launch;
        _now = now;
    }

    public void ShowCode(string link)
    {
        _publishLink(link);
        // The link has its quotes removed for the same reason as the device name.
        Show($"pair --link \"{link.Replace("\"", string.Empty)}\" --device \"{_deviceName}\"");
    }

    public void ShowNoCode()
    {
        _publishLink(null);
        Show($"pair --device \"{_deviceName}\"");
    }

    private void Show(string arguments)
    {
        if (_dismissed || _completed)
        {
            return;
        }

        // While the overlay is on screen the agent's redraws must not put a second copy up, and
        // a zombie left by a dead window must not blank the screen forever.
        if (_overlay is not null)
        {
            if (_overlay.HasExited)
            {
                // The overlay ended without Close, so the child closed it. This flag is never
                // cleared, so no later Show starts a new overlay.
                _dismissed = true;
                _overlay.Dispose();
                _overlay = null;
            }

            return;
        }

        // For example, a launch at t=0 that returns null is skipped at t=4s and tried again at
        // t=10s.
        if (_now() - _attemptedAt < RetryInterval)
        {
            return;
        }

        // The time is stored before launching, so a launch that throws is rate-limited as well.
        _attemptedAt = _now();
        try
        {
            _overlay = _launch(arguments);
        }
        catch (Exception ex)
        {
            _log.Warn("Could not show the pairing screen", new { ex.Message });
        }
    }

    public void Complete()
    {
        // Setting this makes every later Show return at once, even after Close.
        _completed = true;
        _publishLink(null);
        _overlay?.Dispose();
        _overlay = null;
    }

    public void Close()
    {
        _publishLink(null);
        if (_overlay is not null)
        {
            try
            {
                // A window the child already closed has nothing left to stop.
                if (!_overlay.HasExited)
                {
                    _overlay.Stop();
                }
                else
                {
                    _dismissed = true;
                }
            }
            finally
            {
                _overlay.Dispose();
                _overlay = null;
            }
        }

        // Clearing the attempt time lets the next Show launch straight away instead of waiting out
        // the interval.
        _attemptedAt = DateTimeOffset.MinValue;
    }

    public void Dispose() => Close();

    /// <summary>The overlay window as the agent drives it.</summary>
    internal interface IPairingOverlayProcess : IDisposable
    {
        bool HasExited { get; }
        void Stop();
    }

    private sealed class PairingOverlayProcess : IPairingOverlayProcess
    {
        private readonly Process process;

        public PairingOverlayProcess(Process process) => this.process = process;

        public bool HasExited
        {
            get
            {
                try
                {
                    return process.HasExited;
                }
                catch (InvalidOperationException)
                {
                    // Process.HasExited throws InvalidOperationException when no process is
                    // associated, and that case is reported as exited.
                    return true;
                }
            }
        }

        public void Stop()
        {
            try
            {
                if (!process.HasExited)
                {
                    // Ending the whole tree also stops any child processes. An
                    // InvalidOperationException from the Process is ignored, so Stop does not
                    // throw it.
                    process.Kill(entireProcessTree: true);
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        public void Dispose() => process.Dispose();
    }
}
