using System;

namespace Connect.Core.Devices.Events
{
    public class CustomCommandFailedEventArgs : EventArgs
    {
        /// <summary>
        /// -1 marks a command that has no sub command.
        /// </summary>
        private int _subCommand = -1;

        // Need this ctr for compatibility with old devices that are not using sub commands
        public CustomCommandFailedEventArgs(int mainCommand, object commandData, string error)
        {
            MainCommand = mainCommand;
            _subCommand = -1;
            CommandData = commandData;
            Error = error;
        }

        // This is the default ctr that should be used.
        public CustomCommandFailedEventArgs(int mainCommand, int subCommand, object commandData, string error)
        {
            MainCommand = mainCommand;
            _subCommand = subCommand;
            CommandData = commandData;
            Error = error;
        }

        public int MainCommand { get; private set; }

        /// <summary>
        /// Read-only after construction, unlike a settable property.
        /// </summary>
        public int SubCommand
        {
            get { return _subCommand; }
        }

        public object CommandData { get; private set; }

        public string Error { get; private set; }
    }
}
