/*
 * Immutable holder for one text message.
 */
namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging.LocalStoreLoggers
{
    public class Message
    {
        public Message(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }
}
