namespace ObbeZa
{
    public class ToolPlatform
    {
        public static ToolPlatform Instance { get; } = new ToolPlatform();

        private ToolPlatform()
        {
        }

        /// <summary>
        /// The seconds a completed transfer stays in the queue list: RemoveGuiCompletedTimerPeriod
        /// in [General Settings] of JALVERASettings.ini, else 30 (the row counts down from "30s").
        /// </summary>
        public int GetRemoveGuiCompletedTimerPeriod()
        {
            int seconds;
            string value = new IniFile("JALVERASettings.ini").Read("RemoveGuiCompletedTimerPeriod", "General Settings");
            return int.TryParse(value, out seconds) && seconds > 0 ? seconds : 30;
        }
    }
}
