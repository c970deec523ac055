namespace StateMirror
{
    /// <summary>
    /// None is a healthy connection.
    /// </summary>
    public enum ConnectionStatus
    {
        None = 0,
        Inactive = 1,
        Closed = 2,
        ConnClosed = 3,
        Error = 4
    }
}
