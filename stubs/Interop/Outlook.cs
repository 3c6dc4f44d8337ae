// Stand-in for Microsoft.Office.Interop.Outlook and Microsoft.Office.Core, which no package
// registry serves: only the members that the add-in calls, as interfaces that the Outlook
// stand-in program (stubs/Outlook) implements.
namespace Microsoft.Office.Interop.Outlook
{
    using System;
    using Microsoft.Office.Core;

    public interface _Application
    {
        Explorers Explorers { get; }
        LanguageSettings LanguageSettings { get; }
        Inspector ActiveInspector();
        Explorer ActiveExplorer();
    }

    public interface Explorers { int Count { get; } }

    public interface Explorer { Selection Selection { get; } }

    public interface Selection
    {
        int Count { get; }
        object this[object Index] { get; }
    }

    public interface Inspector
    {
        object CurrentItem { get; }
        NameSpace Session { get; }
    }

    public interface NameSpace { Recipient CurrentUser { get; } }

    public interface Recipient { string Name { get; } }

    public interface Recipients { int Count { get; } }

    public interface _MailItem
    {
        Attachments Attachments { get; }
        Recipients Recipients { get; }
        bool Sent { get; }
        string Subject { get; }
        void Save();
    }

    public interface MailItem : _MailItem
    {
        /// <summary>
        /// Typed as Action&lt;Attachment&gt; here; the Outlook interop declares these events with
        /// its own ItemEvents_10 delegate types, which take the same single Attachment argument.
        /// </summary>
        event Action<Attachment> AttachmentAdd;
        event Action<Attachment> AttachmentRemove;
    }

    public interface Attachments
    {
        int Count { get; }
        Attachment this[object Index] { get; }
        Attachment Add(object Source);
    }

    public interface Attachment
    {
        string FileName { get; }
        string DisplayName { get; }
        void SaveAsFile(string Path);
        void Delete();
    }
}

namespace Microsoft.Office.Core
{
    using System.Collections.Generic;

    public enum MsoAppLanguageID { msoLanguageIDUI = 2 }

    public interface LanguageSettings
    {
        IReadOnlyDictionary<MsoAppLanguageID, int> LanguageID { get; }
    }
}
