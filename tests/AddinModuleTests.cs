/*
 * Drives AddinModule through OutlookHost the way a user would: each test composes, sends, opens
 * and clicks, then checks button states, the workflow attachment, shown messages, registry values
 * or the file uploaded over FTP. xUnit makes a new instance for each test, so every test gets its
 * own host with a freshly loaded module and its own ModalAnswer, which Dispose releases.
 * ModalAnswer's Messages are compared with expected resource texts, and its Answer fills in a
 * dialog the add-in opens. Mails are numbered from 1 in the order they are sent, which is how Open
 * and the helpers find them. Several tests share machine state: the current user's registry, the
 * work folder under application data and the FTP server named in the registry.
 */
namespace DalviLio.Archivio.Verify.Tests
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Windows.Forms;
    using AddinExpress.MSO;
    using DalviLio.Archivio.Verify.OutlookAddin;
    using DalviLio.Archivio.Verify.OutlookAddin.Helper;
    using DalviLio.Archivio.Verify.OutlookAddin.UI;
    using DalviLioArchivio.Verify.Common;
    using DalviLioArchivio.Verify.Common.Resources;
    using GUIWorker.Utils;
    using Microsoft.Win32;
    using OutlookStandIn;
    using PdfSharpCore.Pdf.IO;
    using Xunit;

    /// <summary>
    /// The add-in's jobs, driven through the Outlook stand-in as a user drives it.
    /// </summary>
    public class AddinModuleTests : IDisposable
    {
        /// <summary>
        /// Ribbon button id that InspectorActivateSetsButtonStates passes straight to GetEnabled,
        /// without going through Ribbon().
        /// </summary>
        private const string ArchiveButtonId = "adxRibbonButton_91a446919c1d4d79a03aef5d5f211902";
        /// <summary>
        /// The startup test deletes this folder and expects startup to create it again with
        /// Verify.log inside.
        /// </summary>
        private static readonly string WorkFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Contoso Labs", "DalviLioArchivio");

        /// <summary>
        /// A new host for each test, with UI language 1033, so every test starts with no mails and
        /// no inspector.
        /// </summary>
        private readonly OutlookHost host = new OutlookHost(1033, "tester");
        private readonly AddinModule addin = new AddinModule();
        private readonly ModalAnswer modal = new ModalAnswer();

        public AddinModuleTests()
        {
            // Load calls Connect with major version 16, so the module's startup has already run
            // before any test body starts.
            this.host.Load(this.addin);
        }

        public void Dispose()
        {
            this.modal.Dispose();
        }

        [Fact]
        public void RegistrationWritesTheOutlookKeyAndUnregistrationRemovesIt()
        {
            // LoadRegistered compares this subkey name, case-insensitively, with the ProgId of
            // each module type in the assembly.
            var keyPath = ADXAddinModule.AddinsKey + "DalviLioArchivioVerifyOutlookAddin.AddinModule";
            // Register runs the module's [ComRegisterFunction] methods, which must write this key
            // with LoadBehavior 3, or LoadRegistered skips it.
            OutlookHost.Register(typeof(AddinModule).Assembly.Location, true);
            using (var key = Registry.CurrentUser.OpenSubKey(keyPath))
            {
                Assert.Equal(3, key.GetValue("LoadBehavior"));
                Assert.Equal("DalviLioArchivio Verify", key.GetValue("FriendlyName"));
            }
            // A second host that starts from the registry alone; Single fails if the key loaded no
            // module or more than one.
            var started = new OutlookHost(1033, "tester");
            started.LoadRegistered();
            Assert.IsType<AddinModule>(started.Addins.Single());

            // Unregistering must remove the whole subkey, not only its values, for OpenSubKey to
            // give null.
            OutlookHost.Register(typeof(AddinModule).Assembly.Location, false);
            Assert.Null(Registry.CurrentUser.OpenSubKey(keyPath));
        }

        [Fact]
        public void StartupSetsCultureCreatesSettingsAndFolderAndLogs()
        {
            // Both deletions run before any module connects, so the checks below see only what
            // startup creates again; Directory.Delete throws if the folder is absent, so an
            // earlier run must have created it.
            Registry.CurrentUser.DeleteSubKeyTree(RegistryManager.KeyPath, false);
            Directory.Delete(WorkFolder, true);

            // LCID 1031 is German (Germany); the module is expected to set both the UI culture and
            // the formatting culture of the current thread from it.
            new OutlookHost(1031, "tester").Load(new AddinModule());

            Assert.Equal("de-DE", Thread.CurrentThread.CurrentUICulture.Name);
            Assert.Equal("de-DE", Thread.CurrentThread.CurrentCulture.Name);
            // A non-null server value shows that startup wrote default settings into the registry
            // key deleted above.
            Assert.NotNull(RegistryManager.GetValue(RegistryManager.FtpServer));
            Assert.True(Directory.Exists(WorkFolder));
            Assert.Contains("Logger init passed.", File.ReadAllText(Path.Combine(WorkFolder, "Verify.log")));
        }

        [Fact]
        public void RibbonFixStripsGetVisibleForTheListedRibbonsOnly()
        {
            // The module's own ribbon XML must have no getVisible for either mail ribbon, so
            // OutlookHost.Ribbon reports its buttons visible without calling GetVisible.
            Assert.DoesNotContain("getVisible", this.addin.GetCustomUI("Microsoft.Outlook.Mail.Read"));
            Assert.DoesNotContain("getVisible", this.addin.GetCustomUI("Microsoft.Outlook.Mail.Compose"));

            // RibbonModule puts one tab on both the read and the compose ribbon; fixing only the
            // read ribbon must leave getVisible in the compose XML, which shows the fix works per
            // ribbon id.
            var module = new RibbonModule();
            AddinModuleRibbonXmlVisibilityCallbackFix.ApplyFix(module, new List<string> { "Microsoft.Outlook.Mail.Read" });
            Assert.DoesNotContain("getVisible", module.GetCustomUI("Microsoft.Outlook.Mail.Read"));
            Assert.Contains("getVisible", module.GetCustomUI("Microsoft.Outlook.Mail.Compose"));
        }

        [Fact]
        public void InspectorActivateSetsButtonStates()
        {
            // Sends three mails in order: 1 with a PDF and no workflow, 2 with a workflow approved
            // once, 3 with neither; Open(n) reads them back by that number.
            var pdfOnly = this.host.Compose("pdf only");
            pdfOnly.Attachments.Add(Files.Pdf("one.pdf", 1));
            // While composing, a PDF alone enables Verify, while the button with ArchiveButtonId
            // stays disabled.
            Assert.True(this.Button("Verify").Enabled);
            Assert.False(this.addin.GetEnabled(ArchiveButtonId));
            pdfOnly.To.Add("a@example.org");
            this.host.Send();
            // SendWorkflowMail composes a new mail, which replaces the inspector, and sends it as
            // mail 2.
            this.SendWorkflowMail(true);
            this.host.Compose("nothing").To.Add("a@example.org");
            this.host.Send();

            // Opening raises ExplorerActivate and then InspectorActivate with the folder "Sent
            // Items"; a sent PDF without a workflow leaves Verify disabled, unlike while
            // composing.
            this.host.Open(1);
            Assert.False(this.Button("Verify").Enabled);
            this.host.Open(2);
            Assert.True(this.Button("Verify").Enabled);
            Assert.True(this.Button("Archiv").Enabled);
            // A mail without attachments disables both buttons.
            this.host.Open(3);
            Assert.False(this.Button("Verify").Enabled);
            Assert.False(this.Button("Archiv").Enabled);
        }

        [Fact]
        public void AttachingAndDetachingUpdatesButtonStates()
        {
            // No inspector is activated between these checks, so the state must follow the Add and
            // Delete calls alone; Ribbon() calls GetEnabled afresh each time.
            var mail = this.host.Compose("item events");
            Assert.False(this.Button("Verify").Enabled);
            mail.Attachments.Add(Files.Pdf("one.pdf", 1));
            Assert.True(this.Button("Verify").Enabled);
            // Delete removes the attachment through its mail, which raises AttachmentRemove.
            mail.Files[0].Delete();
            Assert.False(this.Button("Verify").Enabled);
        }

        [Fact]
        public void SendingAWorkflowToTwoRecipientsIsCancelled()
        {
            var mail = this.host.Compose("two recipients");
            mail.To.AddRange(new[] { "a@example.org", "b@example.org" });
            // A workflow attachment holding empty info makes this a workflow mail for ItemSend.
            MessageHelper.UpdateWorkflowAttachment(mail, new ArchiveObjectInfo());
            // With two recipients ItemSend is cancelled, so Send returns false before the mail is
            // marked sent or its inspector closes, and exactly one message is shown.
            Assert.False(this.host.Send());
            Assert.Equal(new[] { StringResources.AddinModule_adxOutlookEvents_ItemSend_OnlyOneRecipientAllowedForVerifiedWorkflow }, this.modal.Messages);
            // Removing the second recipient leaves one, and the still-open inspector's mail then
            // sends.
            mail.To.RemoveAt(1);
            Assert.True(this.host.Send());
        }

        [Fact]
        public void DecisionMadeInTheViewModelIsTheOneWrittenToTheWorkflow()
        {
            var mail = this.host.Compose("verify");
            mail.Attachments.Add(Files.Pdf("one.pdf", 1));
            // Info built as at compose time: the checksums of the mail's PDFs and one entry for
            // the host's user.
            var workflowInfo = new ArchiveObjectInfo
            {
                AttachmentsInfo = MessageHelper.GetPdfAttachmentsInfo(mail),
                VerificationsInfo = new List<VerificationInfo> { new VerificationInfo { Employee = "tester" } }
            };
            // With false as the second argument the last entry can be edited; read back below with
            // true, the same info must not be.
            var viewModel = new PDFViewModel(workflowInfo, false);
            Assert.True(viewModel.IsLastEntryEditable);
            // The decision is set through LastEntry but read back below from the list's last item,
            // so the test also expects both to be the same entry.
            viewModel.LastEntry.IsApproved = true;
            viewModel.LastEntry.Comment = "fine";

            // As Verify_OnClick reads the decision back and saves it.
            var last = viewModel.DALVILIOFiles[viewModel.DALVILIOFiles.Count - 1];
            var saved = new ArchiveObjectInfo
            {
                AttachmentsInfo = workflowInfo.AttachmentsInfo,
                VerificationsInfo = new List<VerificationInfo> { new VerificationInfo { Employee = "tester", IsApproved = last.IsApproved, Comment = last.Comment } }
            };
            // Saving twice must replace the workflow attachment rather than add a second;
            // Assert.Single checks that there is exactly one file with that name.
            MessageHelper.UpdateWorkflowAttachment(mail, saved);
            MessageHelper.UpdateWorkflowAttachment(mail, saved);

            Assert.Single(mail.Files, a => a.FileName == "Workflow.dalvilio");
            // The read-back info must keep the PDF's name and checksum and the saved decision and
            // comment.
            var read = MessageHelper.GetArchiveObjectInfoFromWorkflowAttachment(mail);
            Assert.Equal("one.pdf", read.AttachmentsInfo.Single().Filename);
            Assert.Equal(workflowInfo.AttachmentsInfo[0].Checksum, read.AttachmentsInfo[0].Checksum);
            var entry = read.VerificationsInfo.Single();
            Assert.True(entry.IsApproved);
            Assert.Equal("fine", entry.Comment);
            Assert.False(new PDFViewModel(read, true).IsLastEntryEditable);
        }

        [Fact]
        public void ArchivUploadsOnePdfWithTheSummaryPageLast()
        {
            // One sent mail with two PDFs of 1 and 2 pages and a workflow approved once.
            this.SendWorkflowMail(true);
            this.host.Open(1);
            // Selecting another mail afterwards checks that Archiv acts on the opened inspector's
            // mail, not on the explorer's selection.
            this.host.App.Explorer.Selected = new OutlookMail { Subject = "Other" };
            // A unique name for each run keeps uploads to the shared FTP folder apart.
            var name = "Archive " + Guid.NewGuid().ToString("N");
            // The dialog opened by the click is answered by filling in the name and pressing
            // upload.
            this.modal.Answer = form => Upload(form, name);
            this.host.Click("Archiv");
            Assert.Equal(new[] { StringResources.FTPDialoguebox_UploadSucceeded }, this.modal.Messages);

            // The file is fetched back over FTP with the credentials from the registry, from
            // server/folder/name.pdf.
            var uploaded = Path.Combine(Files.NewFolder(), "uploaded.pdf");
            using (var client = new WebClient())
            {
                client.Credentials = new NetworkCredential(RegistryManager.GetValue(RegistryManager.FtpUser), RegistryManager.GetValue(RegistryManager.FtpPassword));
                client.DownloadFile(string.Format("ftp://{0}/{1}/{2}.pdf", RegistryManager.GetValue(RegistryManager.FtpServer), RegistryManager.GetValue(RegistryManager.FtpFolder), name), uploaded);
            }
            using (var document = PdfReader.Open(uploaded, PdfDocumentOpenMode.Import))
            {
                // 1 + 2 PDF pages plus one summary page gives 4.
                Assert.Equal(4, document.PageCount);
            }
            // Pages are split on form feeds, so index 3 is the fourth page, the summary, which
            // must name the upload and the attachments.
            var pages = Files.Text(uploaded).Split('\f');
            Assert.Contains(name, pages[3]);
            Assert.Contains("two.pdf", pages[3]);
        }

        [Fact]
        public void ArchivShowsTheServersErrorAndKeepsTheDialogOpen()
        {
            this.SendWorkflowMail(true);
            this.host.Open(1);
            // The real server value is kept and written back in finally, so later tests still
            // reach it even when this one fails.
            var server = RegistryManager.GetValue(RegistryManager.FtpServer);
            var stayedOpen = false;
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryManager.KeyPath, true))
                {
                    // An address where the upload is expected to fail.
                    key.SetValue(RegistryManager.FtpServer, "localhost:1");
                }
                // After the failed upload the form must still be visible; the answer closes the
                // form itself so that the click returns.
                this.modal.Answer = form =>
                {
                    Upload(form, "unreachable");
                    stayedOpen = form.Visible;
                    form.Close();
                };
                this.host.Click("Archiv");
                // The failure text formatted with an empty parameter gives its fixed prefix; the
                // shown message must start with it, whatever error text follows.
                Assert.StartsWith(string.Format(StringResources.FTPDialoguebox_UploadFailed_1param, string.Empty), this.modal.Messages.Single());
            }
            finally
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryManager.KeyPath, true))
                {
                    key.SetValue(RegistryManager.FtpServer, server);
                }
            }
            Assert.True(stayedOpen);
        }

        [Fact]
        public void ArchivRefusesWhenTheLastEntryIsARejection()
        {
            // Decisions true and then false: the refusal must come from the last entry even though
            // an earlier one approved.
            this.SendWorkflowMail(true, false);
            this.AssertArchivRefuses(StringResources.AddinModule_adxRibbonButton_Archive_OnClick_CannotArchiveWorkflowNotVerified);
        }

        [Fact]
        public void ArchivRefusesWhenAPdfChangedAfterItWasRecorded()
        {
            var mail = this.SendWorkflowMail(true);
            // Files[1] is two.pdf, added after one.pdf; its stored copy gets another PDF's bytes
            // after its checksum went into the workflow, so the name stays and only the content
            // differs.
            File.WriteAllBytes(mail.Files[1].Path, File.ReadAllBytes(Files.Pdf("other.pdf", 1)));
            this.AssertArchivRefuses(StringResources.AddinModule_Verify_OnClick_PDFAttachmentsWereModified);
        }

        /// <summary>
        /// A minimal module whose only component is a tab on both mail ribbons; GetContainer hands
        /// over the container the tab was added to.
        /// </summary>
        private class RibbonModule : ADXAddinModule
        {
            private readonly Container container = new Container();

            public RibbonModule()
            {
                new ADXRibbonTab(this.container) { IdMso = "TabNewMailMessage", Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookMailCompose };
            }

            public override IContainer GetContainer() => this.container;
        }

        /// <summary>
        /// The string indexer of Controls finds only direct children of the form by name;
        /// PerformClick raises Click at once, inside the modal answer.
        /// </summary>
        private static void Upload(Form dialog, string name)
        {
            dialog.Controls["filenameTextBox"].Text = name;
            ((Button)dialog.Controls["uploadButton"]).PerformClick();
        }

        /// <summary>
        /// Open(1) expects SendWorkflowMail to have sent the only mail; exactly this one message
        /// must be shown.
        /// </summary>
        private void AssertArchivRefuses(string message)
        {
            this.host.Open(1);
            this.host.Click("Archiv");
            Assert.Equal(new[] { message }, this.modal.Messages);
        }

        /// <summary>
        /// Single fails if no add-in, or more than one, offers a button with this label on the
        /// active inspector's tab.
        /// </summary>
        private RibbonButton Button(string label)
        {
            return this.host.Ribbon().Single(b => b.Label == label);
        }

        /// <summary>
        /// Each decision becomes one verification entry, in order; the checksums are taken before
        /// the workflow file is attached, so it is not among them.
        /// </summary>
        private OutlookMail SendWorkflowMail(params bool[] decisions)
        {
            var mail = this.host.Compose("Invoice 42");
            mail.To.Add("archive@example.org");
            mail.Attachments.Add(Files.Pdf("one.pdf", 1));
            mail.Attachments.Add(Files.Pdf("two.pdf", 2));
            MessageHelper.UpdateWorkflowAttachment(mail, new ArchiveObjectInfo
            {
                AttachmentsInfo = MessageHelper.GetPdfAttachmentsInfo(mail),
                VerificationsInfo = decisions.Select(d => new VerificationInfo { Employee = "tester", Time = DateTime.Now, IsApproved = d, Comment = "checked" }).ToList()
            });
            // A workflow to one recipient must send; the mail then takes the next number in
            // host.Mails.
            Assert.True(this.host.Send());
            return mail;
        }
    }
}
