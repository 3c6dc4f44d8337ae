/*
 * One reviewer's decision in a workflow: who, when, approved or not, and comment.
 */
namespace DalviLioArchivio.Verify.Common
{
    using System;

    [Serializable]
    public class VerificationInfo
    {
        public string Employee { get; set; }

        public DateTime Time { get; set; }

        public bool IsApproved { get; set; }

        public string Comment { get; set; }
    }
}
