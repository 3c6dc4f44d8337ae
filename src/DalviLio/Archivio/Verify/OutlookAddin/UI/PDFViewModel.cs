namespace DalviLio.Archivio.Verify.OutlookAddin.UI
{
    using System.Collections.Generic;

    using DalviLioArchivio.Verify.Common;

    /// <summary>
    /// What the approval window shows: the workflow's PDFs and its entries. The entries are the
    /// workflow's own objects, so an edit of the last one is what Verify reads back.
    /// </summary>
    public class PDFViewModel
    {
        public PDFViewModel(ArchiveObjectInfo workflowInfo, bool readOnly)
        {
            this.PDFFiles = workflowInfo.AttachmentsInfo ?? new List<AttachmentInfo>();
            this.DALVILIOFiles = workflowInfo.VerificationsInfo ?? new List<VerificationInfo>();
            this.IsLastEntryEditable = !readOnly && this.DALVILIOFiles.Count > 0;
        }

        public List<AttachmentInfo> PDFFiles { get; private set; }

        public List<VerificationInfo> DALVILIOFiles { get; private set; }

        public VerificationInfo LastEntry
        {
            get { return this.DALVILIOFiles.Count > 0 ? this.DALVILIOFiles[this.DALVILIOFiles.Count - 1] : null; }
        }

        public bool IsLastEntryEditable { get; private set; }
    }
}
