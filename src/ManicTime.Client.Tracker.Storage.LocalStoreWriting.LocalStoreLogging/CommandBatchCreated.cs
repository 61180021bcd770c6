/*
 * Log entry for a new command batch. The command type enum is stored as its name, and each command
 * is wrapped with its runtime type's short name.
 */
using System.Collections.Generic;
using System.Linq;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    public class CommandBatchCreated
    {
        public CommandBatchCreated(TimelineCommandType timelineCommandType, IEnumerable<object> commands)
        {
            TimelineCommandType = timelineCommandType.ToString();
            // ToArray enumerates the commands once, eagerly; a null command throws at GetType.
            Commands = commands.Select(c => new CommandBatchCommand
            {
                CommandType = c.GetType().Name,
                Command = c
            }).ToArray();
        }

        public string TimelineCommandType { get; set; }
        public CommandBatchCommand[] Commands { get; set; }
    }
}
