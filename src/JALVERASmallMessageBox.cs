namespace ObbeZa
{
    /// <summary>
    /// A narrow message box for short notices, with an OK button. A waiting message
    /// (isWaitMessage) has no buttons: the caller shows it with Show and closes it when the
    /// awaited answer arrives.
    /// </summary>
    public class JALVERASmallMessageBox : ProUXMessageBox
    {
        public JALVERASmallMessageBox(string text, int displayType, string header, bool isWaitMessage)
            : base(text, (Icon)displayType, isWaitMessage ? Buttons.None : Buttons.OK, header, false, false, 320)
        {
        }
    }
}
