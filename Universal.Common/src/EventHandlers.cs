namespace Universal.Common
{
    /// <summary>
    /// Represents a method that handles events with event data and a return value.
    /// </summary>
    public delegate TResult EventHandler<TEventArgs, TResult>(object sender, TEventArgs eventArgs);
}
