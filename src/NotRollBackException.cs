namespace System
{
    /// <summary>
    /// Marks an error whose work is still committed: a helper whose context records this
    /// exception commits its transaction instead of rolling it back.
    /// </summary>
    public class NotRollBackException : Exception
    {
        public NotRollBackException(string message) : base(message)
        {
        }
    }
}
