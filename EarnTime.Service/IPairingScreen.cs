namespace EarnTime.Service;

/// <summary>
/// Shows the child something to hand to the parent while the device is waiting to be paired.
/// The deep link is handed over rather than displayed.
/// </summary>
public interface IPairingScreen
{
    /// <summary>
    /// The link is passed on to the publisher as well as to the window.
    /// </summary>
    void ShowCode(string link);

    /// <summary>Shows the pairing screen without a link.</summary>
    void ShowNoCode();

    /// <summary>
    /// Clears the published link and stops the window if it is still running.
    /// </summary>
    void Close();

    /// <summary>The pairing succeeded.</summary>
    void Complete();
}
