/*
 * Defines the button sets, icons and results a message box can use. Button and icon members carry
 * explicit numeric values; results count upward from OK.
 */
using System.Windows.Browser;

namespace NationalInstruments.Config.MAX
{
    public enum MaxMessageBoxButton
    {
        OK = 0,
        OKCancel = 1,
        AbortRetryIgnore = 2,
        YesNoCancel = 3,
        YesNo = 4,
        RetryCancel = 5,
        CancelTryContinue = 6,
    }

    public enum MaxMessageBoxIcon
    {
        Error = 0x10,
        Question = 0x20,
        Warning = 0x30,
        Information = 0x40,
        UserIcon = 0x80,
    }

    public enum MaxMessageBoxResult
    {
        /// <summary>
        /// Later members take consecutive values, so Cancel is 2 and Help is 9.
        /// </summary>
        OK = 1,
        Cancel,
        Abort,
        Retry,
        Ignore,
        Yes,
        No,
        Close,
        Help,
    }
}
