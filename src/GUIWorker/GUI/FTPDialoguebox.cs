// PLACEHOLDER
namespace GUIWorker.GUI
{
    using System;
    using DalviLioArchivio.Verify.Common;
    using Microsoft.Office.Interop.Outlook;

    public class FTPDialoguebox : System.Windows.Forms.Form
    {
        public FTPDialoguebox(MailItem mail, int hostMajorVersion, ArchiveObjectInfo workflowInfo, Func<ArchiveObjectInfo, bool> createPdf)
        {
        }
    }
}
