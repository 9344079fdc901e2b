namespace Data.Abstractions
{
    /// <summary>
    /// The body of a message to or from the Updater.
    /// </summary>
    public interface IConsoleAppMessageData
    {
    }
}
