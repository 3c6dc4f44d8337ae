// Outlook's objects for the Outlook stand-in program: one explorer, inspectors and mails, kept
// in memory. An attached file is copied into the stand-in's own folder.
namespace OutlookStandIn
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Microsoft.Office.Core;
    using Microsoft.Office.Interop.Outlook;

    public class OutlookApplication : _Application, Explorers, LanguageSettings, NameSpace, Recipient
    {
        public OutlookApplication(int uiLanguage, string userName)
        {
            this.LanguageID = new Dictionary<MsoAppLanguageID, int> { { MsoAppLanguageID.msoLanguageIDUI, uiLanguage } };
            this.Name = userName;
        }

        public OutlookExplorer Explorer { get; set; }
        public OutlookInspector Inspector { get; set; }
        public IReadOnlyDictionary<MsoAppLanguageID, int> LanguageID { get; }
        public string Name { get; }
        public Recipient CurrentUser => this;
        public Explorers Explorers => this;
        public LanguageSettings LanguageSettings => this;
        int Explorers.Count => this.Explorer == null ? 0 : 1;

        public Inspector ActiveInspector() => this.Inspector;

        public Explorer ActiveExplorer() => this.Explorer;
    }

    public class OutlookExplorer : Explorer, Selection
    {
        public OutlookMail Selected { get; set; }
        public Selection Selection => this;
        public int Count => this.Selected == null ? 0 : 1;
        /// <summary>
        /// Any index gives the selected mail; Outlook's Selection fails for an index outside 1 to
        /// Count.
        /// </summary>
        public object this[object Index] => this.Selected;
    }

    public class OutlookInspector : Inspector
    {
        public OutlookInspector(object item, NameSpace session)
        {
            this.CurrentItem = item;
            this.Session = session;
        }

        public object CurrentItem { get; }
        public NameSpace Session { get; }
    }

    public class OutlookMail : MailItem, Attachments, Recipients
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "outlook-stand-in", Guid.NewGuid().ToString("N"));

        public event Action<Attachment> AttachmentAdd;
        public event Action<Attachment> AttachmentRemove;

        public List<string> To { get; } = new List<string>();
        public List<OutlookAttachment> Files { get; } = new List<OutlookAttachment>();
        public bool Sent { get; set; }
        public string Subject { get; set; }
        public Attachments Attachments => this;
        public Recipients Recipients => this;
        int Attachments.Count => this.Files.Count;
        int Recipients.Count => this.To.Count;
        public Attachment this[object Index] => this.Files[(int)Index - 1];

        /// <summary>
        /// Source must be a file path here; Outlook's Attachments.Add also takes an Outlook item.
        /// </summary>
        public Attachment Add(object Source)
        {
            Directory.CreateDirectory(this.folder);
            var attachment = new OutlookAttachment(this, Path.Combine(this.folder, Path.GetFileName((string)Source)));
            File.Copy((string)Source, attachment.Path, true);
            this.Files.Add(attachment);
            this.AttachmentAdd?.Invoke(attachment);
            return attachment;
        }

        /// <summary>
        /// Does nothing here; Outlook's MailItem.Save stores the item, a new one in Drafts.
        /// </summary>
        public void Save()
        {
        }

        internal void Remove(OutlookAttachment attachment)
        {
            this.Files.Remove(attachment);
            this.AttachmentRemove?.Invoke(attachment);
        }
    }

    public class OutlookAttachment : Attachment
    {
        private readonly OutlookMail mail;

        public OutlookAttachment(OutlookMail mail, string path)
        {
            this.mail = mail;
            this.Path = path;
        }

        public string Path { get; }
        public string FileName => System.IO.Path.GetFileName(this.Path);
        public string DisplayName => this.FileName;

        public void SaveAsFile(string Path) => File.Copy(this.Path, Path, true);

        public void Delete() => this.mail.Remove(this);
    }
}
