/*
 * A Windows Forms dialog, laid out in code, that lets the user choose the PDF's name on the FTP
 * server, starting from the mail subject with characters invalid in file names replaced. On Upload
 * the cleaned name is stored in the workflow before the caller's createPdf callback runs, then the
 * file named by the workflow's PdfFilename is sent with FtpWebRequest to the server, folder and
 * credentials read from the registry. A failure is logged and shown and leaves the dialog open;
 * success sets DialogResult.OK and closes it.
 */
namespace GUIWorker.GUI
{
    using System;
    using System.IO;
    using System.Net;
    using System.Windows.Forms;

    using caltevia.Common.Core;

    using DalviLioArchivio.Verify.Common;
    using DalviLioArchivio.Verify.Common.Resources;

    using GUIWorker.Utils;

    using NLog;

    using MailItem = Microsoft.Office.Interop.Outlook.MailItem;

    /// <summary>
    /// Asks for the file name on the archive server, has the merged PDF created and uploads it
    /// over FTP.
    /// </summary>
    public class FTPDialoguebox : Form
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly ArchiveObjectInfo _workflowInfo;
        private readonly Func<ArchiveObjectInfo, bool> _createPdf;
        private readonly TextBox _filenameTextBox;

        public FTPDialoguebox(MailItem mail, int hostMajorVersion, ArchiveObjectInfo workflowInfo, Func<ArchiveObjectInfo, bool> createPdf)
        {
            this._workflowInfo = workflowInfo;
            this._createPdf = createPdf;
            var subject = mail.Subject ?? string.Empty;

            this.Name = "FTPDialoguebox";
            this.Text = StringResources.DalvilioArchivioVerify;
            this.ClientSize = new System.Drawing.Size(492, 113);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;

            this.Add(new Label(), "subjectLabel", StringResources.Subject, 12, 15, 100);
            this.Add(new TextBox { ReadOnly = true }, "subjectTextBox", subject, 120, 12, 360);
            this.Add(new Label(), "filenameLabel", StringResources.UploadPdfFile, 12, 45, 100);
            // Prefilled with the cleaned subject: "Invoice 3/4 " becomes "Invoice 3_4", since '/'
            // is invalid and the trailing space is trimmed; an empty subject leaves the box empty,
            // which Upload refuses.
            this._filenameTextBox = this.Add(new TextBox(), "filenameTextBox", Clean(subject), 120, 42, 360);
            var uploadButton = this.Add(new Button(), "uploadButton", StringResources.Upload, 324, 78, 75);
            var cancelButton = this.Add(new Button { DialogResult = DialogResult.Cancel }, "cancelButton", StringResources.Cancel, 405, 78, 75);
            uploadButton.Click += this.UploadButton_Click;
            cancelButton.Click += (s, e) => this.Close();
            this.ActiveControl = this._filenameTextBox;
            // Enter in the dialog clicks Upload and Escape clicks Cancel.
            this.AcceptButton = uploadButton;
            this.CancelButton = cancelButton;
        }

        // Replaces the characters that a file name can't hold and trims the ends.
        private static string Clean(string name)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return name.Trim();
        }

        /// <summary>
        /// Generic so each caller gets back the concrete control type; every control is 23 pixels
        /// high at the given position and width.
        /// </summary>
        private T Add<T>(T control, string name, string text, int x, int y, int width) where T : Control
        {
            control.Name = name;
            control.Text = text;
            control.SetBounds(x, y, width, 23);
            this.Controls.Add(control);
            return control;
        }

        private void UploadButton_Click(object sender, EventArgs e)
        {
            // Cleaned again because the user may type invalid characters; a name of only spaces
            // trims to empty and is refused before anything is created.
            var name = Clean(this._filenameTextBox.Text);
            if (name.Length == 0)
            {
                MessageBoxHelper.ShowWarning(StringResources.FTPDialoguebox_FilenameEmpty);
                return;
            }

            // Covers the createPdf callback as well as the FTP transfer, so an exception from
            // either is reported the same way.
            try
            {
                // The summary page shows the remote name, so it is set before the PDF is created.
                this._workflowInfo.RemoteBaseFilename = name;
                // On false nothing is uploaded and the dialog stays open without a message from
                // this code.
                if (!this._createPdf(this._workflowInfo))
                {
                    return;
                }

                var request = (FtpWebRequest)WebRequest.Create(string.Format(
                    "ftp://{0}/{1}/{2}.pdf",
                    RegistryManager.GetValue(RegistryManager.FtpServer),
                    RegistryManager.GetValue(RegistryManager.FtpFolder),
                    Uri.EscapeDataString(name)));
                request.Method = WebRequestMethods.Ftp.UploadFile;
                request.Credentials = new NetworkCredential(RegistryManager.GetValue(RegistryManager.FtpUser), RegistryManager.GetValue(RegistryManager.FtpPassword));
                using (var file = File.OpenRead(this._workflowInfo.PdfFilename))
                {
                    using (var stream = request.GetRequestStream())
                    {
                        file.CopyTo(stream);
                    }
                }
                // Fetching the response completes the transfer; an FTP error status surfaces here
                // as a WebException.
                using (request.GetResponse())
                {
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error while uploading the PDF.");
                // Mono answers a refused connection with an FtpWebResponse without a description.
                var response = (ex as WebException)?.Response as FtpWebResponse;
                // Uses the server's trimmed status line when there is one, otherwise the
                // exception's own message.
                var reason = response != null && !string.IsNullOrWhiteSpace(response.StatusDescription) ? response.StatusDescription.Trim() : ex.Message;
                MessageBoxHelper.ShowError(string.Format(StringResources.FTPDialoguebox_UploadFailed_1param, reason));
                return;
            }

            MessageBoxHelper.ShowInfo(StringResources.FTPDialoguebox_UploadSucceeded);
            // Set only after a successful upload, so the caller can tell it from cancel or
            // failure.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
