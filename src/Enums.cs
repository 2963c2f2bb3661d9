/*
 * Result codes for queued commands, log entry kinds and button styles; Ok is an alias of Success.
 */
namespace Vwp19Control
{
    public enum CommandResult { Success, Failed, Timeout, NotConnected, Ok = Success }

    public enum LogKind { Sent, Received, Error, Info }

    /// <summary>Appearance of a command button.</summary>
    public enum ButtonKind { Primary, Soft, Danger }
}
