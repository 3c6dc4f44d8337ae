namespace DalviLioArchivio.Verify.Common
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The workflow that a .dalvilio attachment carries: the PDFs as they were recorded and the
    /// reviewers' decisions in order.
    /// </summary>
    [Serializable]
    public class ArchiveObjectInfo
    {
        public string MsgFilename { get; set; }

        public string PdfFilename { get; set; }

        public string RemoteBaseFilename { get; set; }

        public DateTime UploadTime { get; set; }

        public List<AttachmentInfo> AttachmentsInfo { get; set; }

        public List<VerificationInfo> VerificationsInfo { get; set; }
    }
}
