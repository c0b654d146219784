using System;
using System.Windows.Forms;

using LorlaVex.Licensing.Client.NodeLockedRequestGenerator.Model;

namespace LorlaVex.Licensing.Client.NodeLockedRequestGenerator.UI
{
    /// <summary>
    /// Main UI form.
    /// </summary>
    public interface IMainForm
    {
        /// <summary>
        /// Requestor information.
        /// </summary>
        RequestInfo DataContext { get; set; }

        /// <summary>
        /// Occurs when the form loads.
        /// </summary>
        event EventHandler Load;
        
        /// <summary>
        /// Closes the form.
        /// </summary>
        void Close();
        
        /// <summary>
        /// Tells the user the request has been sent.
        /// </summary>
        void ShowRequestSentDialog();

        /// <summary>
        /// Displays the error dialog.
        /// </summary>
        /// <param name="ex">Exception to use.</param>
        void ShowErrorDialog(Exception ex);

        /// <summary>
        /// Prevents the user from changing inputted data.
        /// </summary>
        void DisableEntryControls();
        
        /// <summary>
        /// Allows the user to change inputted data.
        /// </summary>
        void EnableEntryControls();

        /// <summary>
        /// Sets the current status text.
        /// </summary>
        void SetStatusText(string status);

        /// <summary>
        /// Sets the current progress.
        /// </summary>
        void SetProgress(int progress);

        /// <summary>
        /// Displays a file save dialog and returns the result.
        /// </summary>
        /// <returns>File name, or <see cref="String.Empty"/>.  Never <c>null</c>.</returns>
        string ShowSaveDialog();

        /// <summary>
        /// Inform the user that the request has been successfully saved to file.
        /// </summary>
        void ShowRequestSavedDialog();
    }
}
