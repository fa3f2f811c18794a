using System;
using System.Windows;
using System.Windows.Threading;

namespace ObbeZa
{
    public enum MessageBoxType
    {
        Error,
        OkCancel
    }

    public enum AlertType
    {
        InformationAlert
    }

    public enum MsgBoxIcon
    {
        Information
    }

    /// <summary>
    /// The message boxes of the window. Every ShowMsgBox form returns true when the user chose
    /// OK, Yes or Retry, and false for No, Cancel or a box closed without a choice. A box asked
    /// for from another thread is shown on the application's UI thread, and the call waits for it.
    /// </summary>
    public static class CommonUtilityFunctions
    {
        public enum MsgBoxButton
        {
            OK,
            YesNo
        }

        public enum MessageBoxTypeButton
        {
            OKRETRY,
            RETRYOK
        }

        /// <summary>displayType: 0 information and 1 warning, both with OK; 3 a question with Yes and No.</summary>
        public static bool ShowMsgBox(Window owner, string text, int displayType, string header = "")
        {
            bool applyToAll = false;
            return Show(owner, text, IconOf(displayType), ButtonsOf(displayType), header, false, false, ref applyToAll);
        }

        // The only caller asks whether to cancel a running transfer, and passes YesNo.
        public static bool ShowMsgBox(Window owner, string text, MessageBoxButton button, string header)
        {
            bool applyToAll = false;
            return Show(owner, text, ProUXMessageBox.Icon.Question, ProUXMessageBox.Buttons.YesNo, header, false, false, ref applyToAll);
        }

        public static bool ShowMsgBox(Window owner, string text, MessageBoxType type, string header)
        {
            bool applyToAll = false;
            if (type == MessageBoxType.OkCancel)
            {
                return Show(owner, text, ProUXMessageBox.Icon.Question, ProUXMessageBox.Buttons.OKCancel, header, false, false, ref applyToAll);
            }
            return Show(owner, text, ProUXMessageBox.Icon.Excl, ProUXMessageBox.Buttons.OK, header, false, false, ref applyToAll);
        }

        public static bool ShowMsgBox(Window owner, string text, AlertType type, string header)
        {
            bool applyToAll = false;
            return Show(owner, text, ProUXMessageBox.Icon.Info, ProUXMessageBox.Buttons.OK, header, false, false, ref applyToAll);
        }

        // The only caller asks whether to abort a running transfer, so the box offers Yes and No.
        public static bool ShowMsgBox(Window owner, string text, MsgBoxIcon icon, string header)
        {
            bool applyToAll = false;
            return Show(owner, text, ProUXMessageBox.Icon.Info, ProUXMessageBox.Buttons.YesNo, header, false, false, ref applyToAll);
        }

        // The callers' OK boxes all report a failure or a missing permission, hence the warning icon.
        public static bool ShowMsgBox(Window owner, string text, MsgBoxButton button, string header)
        {
            bool applyToAll = false;
            if (button == MsgBoxButton.YesNo)
            {
                return Show(owner, text, ProUXMessageBox.Icon.Question, ProUXMessageBox.Buttons.YesNo, header, false, false, ref applyToAll);
            }
            return Show(owner, text, ProUXMessageBox.Icon.Excl, ProUXMessageBox.Buttons.OK, header, false, false, ref applyToAll);
        }

        public static bool ShowMsgBox(Window owner, string text, MessageBoxTypeButton button, string header)
        {
            bool applyToAll = false;
            ProUXMessageBox.Buttons buttons = button == MessageBoxTypeButton.OKRETRY ? ProUXMessageBox.Buttons.OKRetry : ProUXMessageBox.Buttons.RetryOK;
            return Show(owner, text, ProUXMessageBox.Icon.Excl, buttons, header, false, false, ref applyToAll);
        }

        /// <summary>As ShowMsgBox with an int code, plus an "Apply to all" box whose state comes in and goes back through rememberForAll.</summary>
        public static bool ShowMsgBoxWithRemAll(Window owner, string text, ref bool rememberForAll, int displayType, string header = "")
        {
            return Show(owner, text, IconOf(displayType), ButtonsOf(displayType), header, false, true, ref rememberForAll);
        }

        /// <summary>A short notice with an OK button; displayType chooses the icon as in ShowMsgBox.</summary>
        public static void ShowSmallMsgBox(Window owner, string text, int displayType, string header = "")
        {
            bool applyToAll = false;
            Show(owner, text, IconOf(displayType), ProUXMessageBox.Buttons.OK, header, true, false, ref applyToAll);
        }

        public static void ShowSmallMsgBox(Window owner, string text, MessageBoxType type, string header)
        {
            bool applyToAll = false;
            ProUXMessageBox.Icon icon = type == MessageBoxType.Error ? ProUXMessageBox.Icon.Excl : ProUXMessageBox.Icon.Info;
            Show(owner, text, icon, ProUXMessageBox.Buttons.OK, header, true, false, ref applyToAll);
        }

        public static void ShowSmallMsgBox(Window owner, string text, MsgBoxButton button, string header)
        {
            bool applyToAll = false;
            Show(owner, text, ProUXMessageBox.Icon.Excl, ProUXMessageBox.Buttons.OK, header, true, false, ref applyToAll);
        }

        private static ProUXMessageBox.Icon IconOf(int displayType)
        {
            switch (displayType)
            {
                case (int)ProUXMessageBox.Icon.Excl:
                    return ProUXMessageBox.Icon.Excl;
                case (int)ProUXMessageBox.Icon.Question:
                    return ProUXMessageBox.Icon.Question;
                default:
                    return ProUXMessageBox.Icon.Info;
            }
        }

        private static ProUXMessageBox.Buttons ButtonsOf(int displayType)
        {
            return displayType == (int)ProUXMessageBox.Icon.Question ? ProUXMessageBox.Buttons.YesNo : ProUXMessageBox.Buttons.OK;
        }

        private static bool Show(Window owner, string text, ProUXMessageBox.Icon icon, ProUXMessageBox.Buttons buttons, string header, bool small, bool showApplyToAll, ref bool applyToAll)
        {
            bool result = false;
            bool remember = applyToAll;
            try
            {
                Action show = () =>
                {
                    ProUXMessageBox box = small
                        ? new JALVERASmallMessageBox(text, (int)icon, header, false)
                        : new ProUXMessageBox(text, icon, buttons, header, showApplyToAll, remember);
                    if (owner != null && owner.CheckAccess() && owner.IsVisible && owner.WindowState != WindowState.Minimized)
                    {
                        box.Owner = owner;
                        box.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        box.ShowInTaskbar = false;
                    }
                    else
                    {
                        box.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        box.Topmost = true;
                    }
                    box.ShowDialog();
                    result = box.Result;
                    remember = box.ApplyToAll;
                };

                Dispatcher dispatcher = Application.Current != null ? Application.Current.Dispatcher : null;
                if (dispatcher == null || dispatcher.CheckAccess())
                {
                    show();
                }
                else
                {
                    dispatcher.Invoke(show);
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ ShowMsgBox : " + ex.ToString());
            }
            if (showApplyToAll)
            {
                applyToAll = remember;
            }
            return result;
        }
    }
}
