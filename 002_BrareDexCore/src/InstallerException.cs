namespace BrareDex.Core;

/// <summary>
/// What went wrong, kept for the log, with the failure classified at the throw site.
/// </summary>
public sealed class InstallerException : Exception
{
    public InstallerException(InstallerError error, string message, Exception? inner = null) : base(message, inner)
    {
        Error = error;
    }

    /// <summary>
    /// These three constructors leave Error at its default of InstallFailed.
    /// </summary>
    public InstallerException()
    {
    }

    public InstallerException(string message) : base(message)
    {
    }

    public InstallerException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Which failure this was. <see cref="InstallerError.InstallFailed"/> for anything not classified
    /// at the throw site.
    /// </summary>
    public InstallerError Error { get; } = InstallerError.InstallFailed;

    /// <summary>
    /// It is set only through init, separate from the message, and stays null unless the thrower
    /// sets it.
    /// </summary>
    public string? Subject { get; init; }
}
