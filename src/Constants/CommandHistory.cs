using System.Collections.Generic;

namespace ObbeZa.Constants
{
    /// <summary>
    /// The console's past commands, browsed with the up and down keys. CurrentIndex -1 stands for the
    /// new, empty line after the newest command.
    /// </summary>
    public class CommandHistory
    {
        private readonly List<string> commands = new List<string>();

        public int CurrentIndex { get; set; } = -1;

        public string CurrentCommand { get; set; } = string.Empty;

        /// <summary>Keeps a command; blank ones and a repeat of the newest are not kept.</summary>
        public void AddCommandHistory(string command)
        {
            if (string.IsNullOrWhiteSpace(command) || (commands.Count > 0 && commands[commands.Count - 1] == command))
            {
                return;
            }
            commands.Add(command);
        }

        /// <summary>One command older; stays at the oldest.</summary>
        public string GetPrevious()
        {
            if (commands.Count > 0)
            {
                CurrentIndex = CurrentIndex < 0 || CurrentIndex >= commands.Count ? commands.Count - 1 : System.Math.Max(CurrentIndex - 1, 0);
                CurrentCommand = commands[CurrentIndex];
            }
            return CurrentCommand;
        }

        /// <summary>One command newer; past the newest, back to the empty line.</summary>
        public string GetNext()
        {
            if (CurrentIndex >= 0 && CurrentIndex < commands.Count - 1)
            {
                CurrentIndex++;
                CurrentCommand = commands[CurrentIndex];
            }
            else
            {
                CurrentIndex = -1;
                CurrentCommand = string.Empty;
            }
            return CurrentCommand;
        }
    }
}
