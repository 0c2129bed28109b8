// Stand-in for the task dialog of the Microsoft-WindowsAPICodePack-Core package, which is not
// served here: only the members that ExceptionDialog uses, shown as a Windows Forms message box.
using System;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum TaskDialogStandardIcon
    {
        None,
        Error,
        Information
    }

    [Flags]
    public enum TaskDialogStandardButtons
    {
        None = 0,
        Close = 1
    }

    public class TaskDialogHyperlinkClickedEventArgs : EventArgs
    {
        public TaskDialogHyperlinkClickedEventArgs(string linkText)
        {
            LinkText = linkText;
        }

        public string LinkText { get; }
    }

    /// <summary>
    /// A message box stands in for the task dialog: it has no links, so HyperlinkClick is never
    /// raised, and the details are shown only when DetailsExpanded is set.
    /// </summary>
    public class TaskDialog
    {
        public string Caption { get; set; }
        public string Text { get; set; }
        public TaskDialogStandardIcon Icon { get; set; }
        public bool Cancelable { get; set; }
        public bool HyperlinksEnabled { get; set; }
        public bool DetailsExpanded { get; set; }
        public TaskDialogStandardButtons StandardButtons { get; set; }
        public string DetailsCollapsedLabel { get; set; }
        public string DetailsExpandedText { get; set; }
        public string FooterText { get; set; }
        public TaskDialogStandardIcon FooterIcon { get; set; }

        public event EventHandler<TaskDialogHyperlinkClickedEventArgs> HyperlinkClick { add { } remove { } }

        /// <summary>
        /// Shows the dialog modally and returns when it is closed.
        /// </summary>
        public void Show()
        {
            var body = Text;
            if (DetailsExpanded)
            {
                body += "\n\n" + DetailsExpandedText;
            }
            body += "\n\n" + FooterText;

            MessageBox.Show(body, Caption, MessageBoxButtons.OK,
                Icon == TaskDialogStandardIcon.Error ? MessageBoxIcon.Error : MessageBoxIcon.Information);
        }
    }
}
