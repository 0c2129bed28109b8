/*
 * Shows a modal task dialog for a fatal error, with the exception message in the main text and the
 * full exception text in collapsed details. When a log file path is given, the footer also links
 * to it. Clicking any link passes the link to Process.Start, and a failure there is ignored.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using System;

namespace CodeWithMeDownloader
{
    public static class ExceptionDialog
    {
        public static void Show(Exception exception, string? logFile)
        {
            var dialog =
                new TaskDialog()
                {
                    Caption = "Code With Me Launcher Error",
                    Text =
                        "The application has performed an illegal action.\n" +
                        "Contact support at <a href=\"https://support.example\">https://support.example</a>\n\n" +
                        exception.Message,
                    Icon = TaskDialogStandardIcon.Error,
                    Cancelable = false,
                    HyperlinksEnabled = true,
                    DetailsExpanded = false,
                    StandardButtons = TaskDialogStandardButtons.Close,
                    DetailsCollapsedLabel = "Show Exception StackTrace",
                    DetailsExpandedText = exception.ToString(),
                    FooterText =
                        "Press Ctrl-C to copy dialog text to the clipboard.",
                        FooterIcon = TaskDialogStandardIcon.Information
                };

            if (logFile != null)
            {
                // new Uri turns an absolute path into a file URI for the anchor's href; a relative
                // path would make it throw.
                dialog.FooterText += $"\nAttach a log file from <a href=\"{new Uri(logFile).AbsoluteUri}\">{logFile}</a>";
            }

            dialog.HyperlinkClick += (_, args) =>
            {
                try
                {
                    // Any exception from starting the link is swallowed, so a click cannot end the
                    // error dialog itself.
                    System.Diagnostics.Process.Start(args.LinkText);
                }
                catch { /* Launch a browser */ }
            };
            // The dialog is modal, so this returns only after the user closes it.
            dialog.Show();
        }
    }
}
