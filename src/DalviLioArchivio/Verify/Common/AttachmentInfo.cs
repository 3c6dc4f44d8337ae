/*
 * One recorded PDF: its name, recording time and hex SHA-256 checksum.
 */
namespace DalviLioArchivio.Verify.Common
{
    using System;

    [Serializable]
    public class AttachmentInfo
    {
        public string Filename { get; set; }

        public DateTime CreationTime { get; set; }

        public string Checksum { get; set; }
    }
}
