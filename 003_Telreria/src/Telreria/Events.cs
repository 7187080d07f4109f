/*
 * Two EventArgs types that each carry a single string, fixed by the constructor and read-only
 * afterwards: a received message and a changed password value.
 */
namespace Telreria.Events
{
    public class MessageReceivedEventArgs : EventArgs
    {
        public string Message { get; }

        public MessageReceivedEventArgs(string message)
        {
            Message = message;
        }
    }

    public class PasswordChangedEventArgs : EventArgs
    {
        public string NewValue { get; }

        public PasswordChangedEventArgs(string newValue)
        {
            NewValue = newValue;
        }
    }
}
