/*
 * Event data for a successful custom command, holding the main command number, an optional
 * subcommand and the command payload as an untyped object.
 */
using System;

namespace Connect.Core.Devices.Events
{
    public class CustomCommandSucceededEventArgs : EventArgs
    {
        /// <summary>
        /// -1 stands for no subcommand; the main-command-only constructor keeps this value.
        /// </summary>
        private int subCommand = -1;

        // Constructor for mainCommand only
        public CustomCommandSucceededEventArgs(int mainCommand, object commandData)
        {
            MainCommand = mainCommand;
            subCommand = -1;
            CommandData = commandData;
        }

        // Constructor for both mainCommand and subcommand
        public CustomCommandSucceededEventArgs(int mainCommand, int subCommand, object commandData)
        {
            MainCommand = mainCommand;
            this.subCommand = subCommand;
            CommandData = commandData;
        }

        public int MainCommand { get; private set; }

        /// <summary>
        /// Read-only; returns -1 when the event was built without a subcommand.
        /// </summary>
        public int SubCommand
        {
            get { return subCommand; }
        }

        public object CommandData { get; private set; }
    }
}
