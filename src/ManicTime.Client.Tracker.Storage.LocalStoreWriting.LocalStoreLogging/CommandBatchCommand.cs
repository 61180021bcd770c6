/*
 * Pairs a command object with its type name inside a logged command batch.
 */
namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    public class CommandBatchCommand
    {
        public CommandBatchCommand()
        {
        }

        public string CommandType { get; set; }

        public object Command { get; set; }
    }
}
