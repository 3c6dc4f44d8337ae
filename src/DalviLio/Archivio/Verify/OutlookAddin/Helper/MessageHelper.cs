using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Serialization;
using NLog;
using caltevia.Common.Core.Helper;
using DalviLioArchivio.Verify.Common;
using GUIWorker.Utils;
using Microsoft.Office.Interop.Outlook;

namespace DalviLio.Archivio.Verify.OutlookAddin.Helper
{
	/// <summary>
	/// Reads and writes a mail's workflow attachment (*.dalvilio) and describes its PDFs.
	/// </summary>
	public static class MessageHelper
	{
		private static Logger _logger = LogManager.GetCurrentClassLogger();
		private const string WORKFLOW_EXTENSION = ".dalvilio";
		private const string WORKFLOW_DEFAULT_NAME = "Workflow";
		private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(ArchiveObjectInfo));

		public static bool IsWorkflowFileAttached(MailItem mail)
		{
			return FindAttachment(mail, WORKFLOW_EXTENSION) > 0;
		}

		public static bool IsPDFFileAttached(MailItem mail)
		{
			return FindAttachment(mail, ".pdf") > 0;
		}

		/// <summary>
		/// Reads the workflow from the mail's .dalvilio attachment; null when it can't be read.
		/// </summary>
		public static ArchiveObjectInfo GetArchiveObjectInfoFromWorkflowAttachment(MailItem mail)
		{
			try
			{
				using (var comHelper = new COMHelper())
				using (var tmpFile = new TemporaryFile(WORKFLOW_EXTENSION, ""))
				{
					Attachments attachments = mail.Attachments;
					comHelper.Add(attachments);
					Attachment attachment = attachments[FindAttachment(mail, WORKFLOW_EXTENSION)];
					comHelper.Add(attachment);
					attachment.SaveAsFile(tmpFile.Filename);

					using (var stream = File.OpenRead(tmpFile.Filename))
					{
						return (ArchiveObjectInfo)_serializer.Deserialize(stream);
					}
				}
			}
			catch (Exception ex)
			{
				_logger.ErrorException("Could not read the workflow attachment.", ex);
				return null;
			}
		}

		/// <summary>
		/// Records each PDF attachment with its name, the time of recording and the SHA-256 of
		/// its bytes.
		/// </summary>
		public static List<AttachmentInfo> GetPdfAttachmentsInfo(MailItem mail)
		{
			var result = new List<AttachmentInfo>();
			using (var comHelper = new COMHelper())
			using (var sha = SHA256.Create())
			{
				Attachments attachments = mail.Attachments;
				comHelper.Add(attachments);

				for (int i = 1; i <= attachments.Count; i++)
				{
					Attachment attachment = attachments[i];
					comHelper.Add(attachment);

					if (attachment.FileName.ToLower().EndsWith(".pdf"))
					{
						using (var tmpFile = new TemporaryFile("pdf", ""))
						{
							attachment.SaveAsFile(tmpFile.Filename);
							result.Add(new AttachmentInfo
							{
								Filename = attachment.FileName,
								CreationTime = DateTime.Now,
								Checksum = BitConverter.ToString(sha.ComputeHash(tmpFile.GetBinaryContents())).Replace("-", "")
							});
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Replaces the mail's workflow attachment with one holding workflowInfo, keeping the
		/// replaced file's name, and saves the mail.
		/// </summary>
		public static void UpdateWorkflowAttachment(MailItem mail, ArchiveObjectInfo workflowInfo)
		{
			using (var comHelper = new COMHelper())
			{
				Attachments attachments = mail.Attachments;
				comHelper.Add(attachments);

				var filename = WORKFLOW_DEFAULT_NAME;
				var index = FindAttachment(mail, WORKFLOW_EXTENSION);
				if (index > 0)
				{
					Attachment oldAttachment = attachments[index];
					comHelper.Add(oldAttachment);
					filename = Path.GetFileNameWithoutExtension(oldAttachment.FileName);
					oldAttachment.Delete();
				}

				using (var tmpFile = new TemporaryFile(WORKFLOW_EXTENSION, filename))
				{
					using (var stream = File.Create(tmpFile.Filename))
					{
						_serializer.Serialize(stream, workflowInfo);
					}
					comHelper.Add(attachments.Add(tmpFile.Filename));
				}
				mail.Save();
			}
		}

		/// <summary>
		/// The 1-based index of the first attachment whose name ends in extension, in any case;
		/// 0 when there is none.
		/// </summary>
		private static int FindAttachment(MailItem mail, string extension)
		{
			using (var comHelper = new COMHelper())
			{
				Attachments attachments = mail.Attachments;
				comHelper.Add(attachments);

				for (int i = 1; i <= attachments.Count; i++)
				{
					Attachment attachment = attachments[i];
					comHelper.Add(attachment);

					if (attachment.FileName.ToLower().EndsWith(extension))
					{
						return i;
					}
				}
			}
			return 0;
		}
	}
}
