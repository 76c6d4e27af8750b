using EarnTime.Core;

namespace EarnTime.Service;

/// <summary>
/// Stands in for the overlay's lock window and, off Windows, for its pairing screen: the WPF
/// overlay is not rebuilt here, so each call is written as one line instead.
/// </summary>
public sealed class ConsoleScreen : IScreenController, IPairingScreen
{
    private readonly TextWriter _output;
    private string? _shownLink;

    public ConsoleScreen(TextWriter? output = null) => _output = output ?? Console.Out;

    public void Lock(DenyReason reason, string message) => _output.WriteLine($"SCREEN LOCKED {reason}: {message}");

    public void Unlock() => _output.WriteLine("SCREEN UNLOCKED");

    public void Warn(int minutesRemaining) => _output.WriteLine($"SCREEN WARNING {minutesRemaining} min left");

    public void ShowCode(string link)
    {
        // Pairing shows the code on every poll; it is drawn again only for a new link.
        if (link == _shownLink)
        {
            return;
        }
        _shownLink = link;
        _output.WriteLine(QrPairing.RenderAscii(link));
        _output.WriteLine($"PAIRING open this link to pair: {link}");
    }

    public void ShowNoCode() => Say("PAIRING no code: the control API did not answer; retrying");

    public void Close() => Say("PAIRING closed");

    public void Complete() => Say("PAIRING complete");

    private void Say(string line)
    {
        // The next code is drawn in full, even when it carries the same link.
        _shownLink = null;
        _output.WriteLine(line);
    }
}
