namespace caltevia.Common.Core.Logging
{
    /// <summary>
    /// A logger handed to the common helpers; they hold it and call none of its members yet.
    /// </summary>
    public interface ILogger
    {
    }
}
