/*
 * Hosts an Outlook add-in that lets users verify PDF attachments on mails and archive approved
 * mails, using ribbon buttons in the mail read and compose inspectors. Startup first sets up
 * logging, then the UI culture, the registry hive and the item-event connector. Inspector and
 * explorer activation events connect the item-event connector to the current mail and enable or
 * disable the buttons from its attachments. The verify flow reads or builds a verification list,
 * checks that the PDFs still match their recorded checksums, shows an approval dialog and writes
 * the result back into the .dalvilio attachment. The archive flow needs the last verification to
 * be approved, then opens an upload dialog whose callback merges the PDFs with a generated final
 * page.
 */
namespace DalviLio.Archivio.Verify.OutlookAddin
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    using AddinExpress.MSO;

    using DalviLio.Archivio.Verify.OutlookAddin.Helper;
    using DalviLioArchivio.Verify.Common;

    using GUIWorker.GUI;
    using GUIWorker.Utils;

    using caltevia.Common.Core;

    using Microsoft.Office.Interop.Outlook;
    
    using NLog;
    using NLog.Config;

    using Exception = System.Exception;

    /// <summary>
    /// ProgId and Guid identify the add-in to COM and Office when it is registered, so changing
    /// them makes it a different add-in.
    /// </summary>
    [
    ProgId("DalviLioArchivioVerifyOutlookAddin.AddinModule"),
    Guid("5B2BFD7D-4C27-4A83-89C7-DF5212528D14")
    ]
    public class AddinModule : ADXAddinModule
    {
        #region Fields (5) 

        /// <summary>
        /// The logger.
        /// </summary>
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        ///   Outlook Item Events
        /// </summary>
        private OutlookItemEvents _outlookItemEvents;

        /// <summary>
        /// Flag if events can be connected.
        /// </summary>
        private bool _canConnectItemEvents = true;

        /// <summary>
        /// Ribbon controls: the compose tab group holds one Verify button, and the read tab group
        /// holds Verify and Archive; UpdateButtonsState switches all three.
        /// </summary>
        private ADXRibbonTab adxRibbonTab_InspectorCompose;
        private ADXRibbonGroup adxRibbonGroup2;
        private ADXRibbonButton adxRibbonButton_VerifyCompose;
        private ADXRibbonTab adxRibbonTab_InspectorRead;
        private ADXRibbonGroup adxRibbonGroup1;
        private ADXRibbonButton adxRibbonButton_VerifyRead;
        private ADXRibbonButton adxRibbonButton_Archive;
        private ImageList imageList1;
        private ADXOutlookAppEvents adxOutlookEvents;
        private System.ComponentModel.IContainer components;

        #endregion Fields 
        #region Constructors (1) 

        /// <summary>
        /// Visual styles are enabled before InitializeComponent, so the WinForms controls that are
        /// built afterwards get the themed look.
        /// </summary>
        public AddinModule()
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            // This call is required by the AddinModule.Designer.cs file.
            this.InitializeComponent();

            // Errors from the ribbon visibility fix are swallowed, so a failed fix does not stop
            // the module from being constructed.
            try
            {
                // Ribbon IDs passed to AddinModuleRibbonXmlVisibilityCallbackFix as a blacklist
                // for its visibility callback handling.
                var visibilityCallbackClassIDBlacklist = new List<string>();
                visibilityCallbackClassIDBlacklist.Add("Microsoft.Outlook.Mail.Read");
                visibilityCallbackClassIDBlacklist.Add("Microsoft.Outlook.Mail.Compose");
                AddinModuleRibbonXmlVisibilityCallbackFix.ApplyFix(this, visibilityCallbackClassIDBlacklist);
            }
            catch (Exception)
            {
            }
        }

        #region Component Designer generated code 
        /// <summary>
        /// Required method for Designer support 
        /// Do not modify the contents of this method with the code editor
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AddinModule));
            this.adxRibbonTab_InspectorCompose = new AddinExpress.MSO.ADXRibbonTab(this.components);
            this.adxRibbonGroup2 = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxRibbonButton_VerifyCompose = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.adxRibbonTab_InspectorRead = new AddinExpress.MSO.ADXRibbonTab(this.components);
            this.adxRibbonGroup1 = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxRibbonButton_VerifyRead = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRibbonButton_Archive = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxOutlookEvents = new AddinExpress.MSO.ADXOutlookAppEvents(this.components);
            // 
            // adxRibbonTab_InspectorCompose
            // 
            this.adxRibbonTab_InspectorCompose.Caption = "adxRibbonTab1";
            this.adxRibbonTab_InspectorCompose.Controls.Add(this.adxRibbonGroup2);
            this.adxRibbonTab_InspectorCompose.Id = "adxRibbonTab_44fdac03a43d4bdfa4287a4603ed2a4c";
            this.adxRibbonTab_InspectorCompose.IdMso = "TabNewMailMessage";
            this.adxRibbonTab_InspectorCompose.Ribbons = ((AddinExpress.MSO.ADXRibbons)((AddinExpress.MSO.ADXRibbons.msrOutlookMailRead | AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose)));
            // 
            // adxRibbonGroup2
            // 
            this.adxRibbonGroup2.Caption = "DalviLioArchivio®";
            this.adxRibbonGroup2.Controls.Add(this.adxRibbonButton_VerifyCompose);
            this.adxRibbonGroup2.Id = "adxRibbonGroup_518cbbf2004b4d979e7850712fa2811e";
            this.adxRibbonGroup2.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonGroup2.Ribbons = ((AddinExpress.MSO.ADXRibbons)((AddinExpress.MSO.ADXRibbons.msrOutlookMailRead | AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose)));
            // 
            // adxRibbonButton_VerifyCompose
            // 
            this.adxRibbonButton_VerifyCompose.Caption = "Verify";
            this.adxRibbonButton_VerifyCompose.Id = "adxRibbonButton_de29dd52dc7f4ca8849898885243aa12";
            this.adxRibbonButton_VerifyCompose.Image = 0;
            this.adxRibbonButton_VerifyCompose.ImageList = this.imageList1;
            this.adxRibbonButton_VerifyCompose.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButton_VerifyCompose.Ribbons = ((AddinExpress.MSO.ADXRibbons)((AddinExpress.MSO.ADXRibbons.msrOutlookMailRead | AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose)));
            this.adxRibbonButton_VerifyCompose.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.adxRibbonButton_VerifyCompose.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonButton_VerifyCompose_OnClick);
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "Icon-DalviLioArchivio_REcke_32x32.png");
            // 
            // adxRibbonTab_InspectorRead
            // 
            this.adxRibbonTab_InspectorRead.Caption = "adxRibbonTab1";
            this.adxRibbonTab_InspectorRead.Controls.Add(this.adxRibbonGroup1);
            this.adxRibbonTab_InspectorRead.Id = "adxRibbonTab_e94ef5ba132040afa63faabdec8870be";
            this.adxRibbonTab_InspectorRead.IdMso = "TabReadMessage";
            this.adxRibbonTab_InspectorRead.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead;
            // 
            // adxRibbonGroup1
            // 
            this.adxRibbonGroup1.Caption = "DalviLioArchivio®";
            this.adxRibbonGroup1.Controls.Add(this.adxRibbonButton_VerifyRead);
            this.adxRibbonGroup1.Controls.Add(this.adxRibbonButton_Archive);
            this.adxRibbonGroup1.Id = "adxRibbonGroup_28eb9b1a1b8c49f6a77d86e294536041";
            this.adxRibbonGroup1.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonGroup1.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead;
            // 
            // adxRibbonButton_VerifyRead
            // 
            this.adxRibbonButton_VerifyRead.Caption = "Verify";
            this.adxRibbonButton_VerifyRead.Id = "adxRibbonButton_8fdaa5c33ec943358385d47bce589177";
            this.adxRibbonButton_VerifyRead.Image = 0;
            this.adxRibbonButton_VerifyRead.ImageList = this.imageList1;
            this.adxRibbonButton_VerifyRead.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButton_VerifyRead.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead;
            this.adxRibbonButton_VerifyRead.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.adxRibbonButton_VerifyRead.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonButton_VerifyRead_OnClick);
            // 
            // adxRibbonButton_Archive
            // 
            this.adxRibbonButton_Archive.Caption = "Archiv";
            this.adxRibbonButton_Archive.Id = "adxRibbonButton_91a446919c1d4d79a03aef5d5f211902";
            this.adxRibbonButton_Archive.Image = 0;
            this.adxRibbonButton_Archive.ImageList = this.imageList1;
            this.adxRibbonButton_Archive.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButton_Archive.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead;
            this.adxRibbonButton_Archive.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.adxRibbonButton_Archive.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonButton_Archive_OnClick);
            // 
            // adxOutlookEvents
            // 
            this.adxOutlookEvents.ItemSend += new AddinExpress.MSO.ADXOlItemSend_EventHandler(this.adxOutlookEvents_ItemSend);
            this.adxOutlookEvents.InspectorActivate += new AddinExpress.MSO.ADXOlInspector_EventHandler(this.adxOutlookEvents_InspectorActivate);
            this.adxOutlookEvents.ExplorerActivate += new AddinExpress.MSO.ADXOlExplorer_EventHandler(this.adxOutlookEvents_ExplorerActivate);
            this.adxOutlookEvents.ExplorerClose += new AddinExpress.MSO.ADXOlExplorer_EventHandler(this.adxOutlookEvents_ExplorerClose);
            // 
            // AddinModule
            // 
            this.AddinName = "DalviLioArchivio Verify";
            this.RegisterForAllUsers = true;
            this.SupportedApps = AddinExpress.MSO.ADXOfficeHostApp.ohaOutlook;
            this.AddinStartupComplete += new AddinExpress.MSO.ADXEvents_EventHandler(this.AddinModule_AddinStartupComplete);
        }

        /// <summary>
        /// Container for the components.
        /// </summary>
        /// <returns>
        /// The components in this addin.
        /// </returns>
        public override IContainer GetContainer()
        {
            // Creates the container on first call when InitializeComponent has not run yet, so
            // callers always get a non-null container.
            if (this.components == null)
            {
                this.components = new Container();
            }
            return this.components;
        }

        #endregion 
        #endregion Constructors 
        #region Methods (12) 

        // Public methods (5) 

        [ComRegisterFunction()]
        public static void AddinRegister(Type t)
        {
            // Marked ComRegisterFunction, so it runs during COM registration of the assembly and
            // hands the type to the ADX base registration.
            ADXAddinModule.ADXRegister(t);
        }

        /// <summary>
        /// Counterpart of AddinRegister, run when the assembly is unregistered from COM.
        /// </summary>
        [ComUnregisterFunction()]
        public static void AddinUnregister(Type t)
        {
            ADXAddinModule.ADXUnregister(t);
        }

        /// <summary>
        /// Only delegates to the base class; it is an override point for removing custom controls.
        /// </summary>
        public override void UninstallControls()
        {
            base.UninstallControls();
        }

        /// <summary>
        /// The as-cast yields null when the current ADX module is not an AddinModule.
        /// </summary>
        public static AddinModule CurrentInstance
        {
            get
            {
                return ADXAddinModule.CurrentInstance as AddinModule;
            }
        }

        /// <summary>
        /// Null if the host application is not an Outlook _Application.
        /// </summary>
        public _Application OutlookApp
        {
            get
            {
                return base.HostApplication as _Application;
            }
        }
        // Private methods (7) 

        void adxOutlookEvents_ExplorerClose(object sender, object explorer)
        {
            // Starts at 0, so a failure while querying the explorers is treated the same as no
            // explorers being left.
            var explorerCount = 0;
            Explorers explorers = null;
            try
            {
                explorers = this.OutlookApp.Explorers;
                explorerCount = explorers.Count;
            }
            catch (Exception e)
            {
                _logger.ErrorException("Error while determining number of remaining explorers in ExplorerClose event!", e);
            }
            finally
            {
                // Explorers is a COM object and is released even when reading Count threw.
                if (explorers != null)
                {
                    Marshal.ReleaseComObject(explorers);
                }
            }
            // Outlook is closing its last window, so item events are no longer connected from
            // inspectors.
            if (explorerCount == 0)
            {
                this._canConnectItemEvents = false;
            }
        }

        /// <summary>
        /// Connects the item-event connector to the mail when exactly one mail is selected in the
        /// activated explorer.
        /// </summary>
        void adxOutlookEvents_ExplorerActivate(object sender, object explorer)
        {
            this.ConnectToSelectedItem(explorer);
        }

        /// <summary>
        /// Should be executed when the AddinModule has loaded.
        /// Handles basic init of the module such as logging, outlook specific init, etc.
        /// </summary>
        /// <param name="sender">
        /// The "sender".
        /// </param>
        /// <param name="e">
        /// The event parameters.
        /// </param>
        private void AddinModule_AddinStartupComplete(object sender, EventArgs e)
        {
            // InitLogger runs first so that failures in the later steps reach a configured logger;
            // all errors are caught so startup never throws into Outlook.
            try
            {
                this.InitLogger();
                MessageBoxHelper.MessageBoxTitle = Properties.Settings.Default.CustomerName;
                this.InitAddin();
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Unexpected error occured during add-in startup.", ex);
            }
        }

        private void adxOutlookEvents_InspectorActivate(object sender, object inspector, string folderName)
        {
            try
            {
                // The first CurrentItem reference is either handed to the event connector or
                // released at once when it is not a mail.
                if (this._canConnectItemEvents)
                {
                    var currentItem = ((Inspector)inspector).CurrentItem;
                    if (currentItem is _MailItem)
                    {
                        _outlookItemEvents.ConnectTo(currentItem, true);
                    }
                    else
                    {
                        Marshal.ReleaseComObject(currentItem);
                    }
                }

                // A second CurrentItem reference is taken for the button update and registered
                // with COMHelper, which the using block disposes.
                using (var comHelper = new COMHelper())
                {
                    var currentInspector = inspector as Inspector;
                    if (currentInspector != null)
                    {
                        var item = currentInspector.CurrentItem;
                        comHelper.Add(item);
                        // A non-mail item becomes null through the as-cast, and UpdateButtonsState
                        // returns early on null.
                        this.UpdateButtonsState(item as MailItem);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Unexpected error while inspector activate. For further information see the inner exception.", ex);
            }
        }

        /// <summary>
        /// Verify is enabled for a .dalvilio attachment, or for a .pdf attachment on an unsent
        /// mail; Archive only for a .dalvilio attachment on a sent mail. Example: unsent mail with
        /// report.pdf gives Verify on, Archive off; sent mail with x.dalvilio gives both on; sent
        /// mail with only a PDF gives both off.
        /// </summary>
        internal void UpdateButtonsState(MailItem mailItem)
        {
            if (mailItem == null)
            {
                _logger.Trace("UpdateButtonsState called with parameter mailItem == null!");
                return;
            }

            var verifiableFileAttached = false;
            var dalvilioFileAttached = false;
            var unsent = false;

            using (var comHelper = new COMHelper())
            {
                Attachments attachments = mailItem.Attachments;
                comHelper.Add(attachments);

                // Mails that have not been sent enable Verify when they carry a bare PDF. Sent
                // mails enable Verify only through a .dalvilio file.
                if (!mailItem.Sent)
                {
                    // Set before the loop, so the PDF rule does not depend on the order of the
                    // attachments.
                    unsent = true;
                }

                // Outlook collections are 1-based, so the loop runs from 1 to Count inclusive;
                // each attachment is registered with COMHelper.
                for (int i = 1; i <= attachments.Count; i++)
                {
                    Attachment attachment = attachments[i];
                    comHelper.Add(attachment);

                    // The extension check is case-insensitive through ToLower, so "A.DALVILIO"
                    // also matches.
                    if (attachment.FileName.ToLower().EndsWith(".dalvilio"))
                    {
                        verifiableFileAttached = true;
                        dalvilioFileAttached = true;
                    }
                    else if (attachment.FileName.ToLower().EndsWith(".pdf"))
                    {
                        if (unsent)
                        {
                            verifiableFileAttached = true;
                        }
                    }
                }
            }

            // Both Verify buttons share one state, since the compose and read ribbons are switched
            // together.
            if (!verifiableFileAttached)
            {
                this.adxRibbonButton_VerifyCompose.Enabled = false;
                this.adxRibbonButton_VerifyRead.Enabled = false;
            }
            else
            {
                this.adxRibbonButton_VerifyCompose.Enabled = true;
                this.adxRibbonButton_VerifyRead.Enabled = true;
            }

            if (dalvilioFileAttached && !unsent)
            {
                this.adxRibbonButton_Archive.Enabled = true;
            }
            else
            {
                this.adxRibbonButton_Archive.Enabled = false;
            }
        }

        /// <summary>
        /// Blocks sending a mail that carries a .dalvilio file to more than one recipient;
        /// otherwise it drops the item-event connection before the mail leaves.
        /// </summary>
        private void adxOutlookEvents_ItemSend(object sender, ADXOlItemSendEventArgs e)
        {
            try
            {
                var onlyOneRecipientWarning = false;
                using (var comHelper = new COMHelper())
                {
                    var mail = e.Item as MailItem;

                    if (mail != null)
                    {
                        Recipients recipients = mail.Recipients;
                        comHelper.Add(recipients);

                        // Only a mail with a Recipients collection has its attachments checked;
                        // other items pass straight to the else branch below.
                        if (recipients != null)
                        {
                            Attachments attachments = mail.Attachments;
                            comHelper.Add(attachments);
                            var dalvilioFileAttached = false;

                            for (int i = 1; i <= attachments.Count; i++)
                            {
                                Attachment attachment = attachments[i];
                                comHelper.Add(attachment);

                                if (attachment.FileName.ToLower().EndsWith(".dalvilio"))
                                {
                                    dalvilioFileAttached = true;
                                }
                            }

                            // Example: a .dalvilio attachment with 2 recipients sets the warning;
                            // with 1 recipient, or without the file, sending goes on.
                            if (dalvilioFileAttached && recipients.Count > 1)
                            {
                                onlyOneRecipientWarning = true;
                            }
                        }
                    }
                }
                // The flag is evaluated after the using block, so the COM objects are disposed
                // before the modal message box is shown.
                if (onlyOneRecipientWarning == true)
                {
                    // Setting Cancel keeps the mail in the outbox editor so the user can reduce
                    // the recipients.
                    e.Cancel = true;
                    MessageBoxHelper.ShowInfo(DalviLioArchivio.Verify.Common.Resources.StringResources.AddinModule_adxOutlookEvents_ItemSend_OnlyOneRecipientAllowedForVerifiedWorkflow);
                }
                else if (_outlookItemEvents != null)
                {
                    _outlookItemEvents.RemoveConnection(); // Outlook verbietet (im E-Mail-Editor) Bcc-Emfpänger, wenn sie bereits als To in anderen Mails benutzt wurden                        
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Unexpected error while item sent. For further information see the inner exception.", ex);
            }
        }

        /// <summary>
        /// The init add-in.
        /// Contains everything that needs to be done after loading the AddinModule like:
        /// setting locale, etc.
        /// </summary>
        private void InitAddin()
        {
            try
            {
                //Setting Language & Culture
                CultureInfo culture;
                using (var comHelper = new COMHelper())
                {
                    var languageSettings = this.OutlookApp.LanguageSettings;
                    comHelper.Add(languageSettings);

                    // LanguageID returns the LCID of Outlook's UI language, and both culture and
                    // UI culture of the current thread follow it so resources load in that
                    // language.
                    culture = new CultureInfo(languageSettings.LanguageID[Microsoft.Office.Core.MsoAppLanguageID.msoLanguageIDUI]);
                    System.Threading.Thread.CurrentThread.CurrentCulture = culture;
                    System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
                     
                }
                RegistryManager.CreatRegistryHiveIfNeeded();
 
                // Created last, so it is only set when the culture and registry steps above have
                // succeeded.
                _outlookItemEvents = new OutlookItemEvents(this);
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Error while initializing the Addin (Language, etc.). For further information see the inner exception.", ex);
            }
        }

        /// <summary>
        /// Shared handler for both Verify buttons; readOnly is true from the read ribbon, where the
        /// dialog only shows the list and nothing is written back. It works on two copies:
        /// workflowInfo is shown in the dialog, tempWorkflowInfo is what gets saved.
        /// </summary>
        private void Verify_OnClick(object sender, IRibbonControl control, bool pressed, bool readOnly)
        {
            // Not in a using block; the finally below calls Release, which also covers every early
            // return.
            var comHelper = new COMHelper();
            try
            {
                _logger.Debug("Starting Verify...");

                Inspector currentInspector = control.Context as Inspector;

                if (currentInspector == null)
                {
                    return;
                }

                var currentMail = currentInspector.CurrentItem as MailItem;

                // Registered before the null check, so COMHelper is given a null when the item is
                // not a mail.
                comHelper.Add(currentMail);

                if (currentMail == null)
                {
                    return;
                }

                _logger.Trace("Got selected mailitem.");

                ArchiveObjectInfo workflowInfo;
                ArchiveObjectInfo tempWorkflowInfo;
                // Both objects are parsed from the attachment separately, so changes to the
                // displayed list do not reach the list that is saved.
                if (MessageHelper.IsWorkflowFileAttached(currentMail))
                {
                    _logger.Trace("Workflow file is attached.");
                    workflowInfo = MessageHelper.GetArchiveObjectInfoFromWorkflowAttachment(currentMail);
                    tempWorkflowInfo = MessageHelper.GetArchiveObjectInfoFromWorkflowAttachment(currentMail);
                }
                else
                {
                    _logger.Trace("No workflow file is attached.");
                    if (MessageHelper.IsPDFFileAttached(currentMail))
                    {
                        // Both new objects share this one attachment list, since AttachmentsInfo
                        // is assigned the same reference.
                        var pdfInfo = MessageHelper.GetPdfAttachmentsInfo(currentMail);
                        _logger.Trace("Found '{0}' pdf files. creating workflow item.", pdfInfo.Count.ToString());
                        workflowInfo = new ArchiveObjectInfo { AttachmentsInfo = pdfInfo };
                        tempWorkflowInfo = new ArchiveObjectInfo { AttachmentsInfo = pdfInfo };
                    }
                    else
                    {
                        _logger.Trace("No pdf files attached. No workflow file could be created.");
                        workflowInfo = null;
                        tempWorkflowInfo = null;
                    }
                }

                // Neither a .dalvilio file nor a PDF is attached, so there is nothing to verify.
                if (workflowInfo == null)
                {
                    return;
                }

                _logger.Trace("Current workflow item: {0} {1} {2}", workflowInfo.MsgFilename, workflowInfo.AttachmentsInfo != null ? workflowInfo.AttachmentsInfo.Count.ToString() : "0", workflowInfo.VerificationsInfo != null ? workflowInfo.VerificationsInfo.Count.ToString() : "0");


                // New entry for the current Outlook user, unapproved with an empty comment until
                // the dialog returns.
                var verificationInfo = new VerificationInfo();
                var session = currentInspector.Session;
                comHelper.Add(session);

                var currentUser = session.CurrentUser;
                comHelper.Add(currentUser);
                verificationInfo.Employee = currentUser.Name;
                verificationInfo.IsApproved = false;
                verificationInfo.Time = DateTime.Now;
                verificationInfo.Comment = string.Empty;

                // Both lists are created together so the Add and RemoveAt calls below have a list
                // to work on.
                if (workflowInfo.VerificationsInfo == null)
                {
                    workflowInfo.VerificationsInfo = new List<VerificationInfo>();
                    tempWorkflowInfo.VerificationsInfo = new List<VerificationInfo>();
                }

                // If the current user also made the last entry, the displayed list keeps that
                // entry for editing and the saved copy drops it, so the new result replaces it.
                // Example: entries [A, B] and user B show [A, B] and save [A, B']; user C shows
                // [A, B, C] and saves [A, B, C'].
                if (!readOnly)
                {
                    if (!this.LastWorkflowItemIsCurrentUser(workflowInfo, currentUser.Name))
                    {
                        workflowInfo.VerificationsInfo.Add(verificationInfo);
                    }
                    else
                    {
                        tempWorkflowInfo.VerificationsInfo.RemoveAt(tempWorkflowInfo.VerificationsInfo.Count - 1);
                    }
                }

                // Checked after the list is prepared but before the dialog, so a modified PDF
                // stops the flow with a message and nothing is saved.
                if (!this.ValidateCurrentPDFFiles(currentMail, workflowInfo))
                {
                    MessageBoxHelper.ShowInfo(DalviLioArchivio.Verify.Common.Resources.StringResources.AddinModule_Verify_OnClick_PDFAttachmentsWereModified);
                    return;
                }

                var approvalWindow = new UI.ApprovalWindow();
                var approvalViewModel = new UI.PDFViewModel(workflowInfo, readOnly);

                caltevia.Common.WPF.MVVM.Dialogs.ModalDialogService.ShowDialog(approvalWindow, approvalViewModel);

                // Saved only in edit mode and only when the dialog result is true; a closed or
                // cancelled dialog leaves the attachment as it was.
                if (!readOnly && approvalWindow.result.HasValue && approvalWindow.result.Value)
                {

                    // The dialog's last file entry holds the current user's decision, which is
                    // copied into the entry kept from before the dialog.
                    var lastDalvilioFile = approvalViewModel.DALVILIOFiles[approvalViewModel.DALVILIOFiles.Count-1];

                    verificationInfo.Comment = lastDalvilioFile.Comment;
                    verificationInfo.IsApproved = lastDalvilioFile.IsApproved;

                    tempWorkflowInfo.VerificationsInfo.Add(verificationInfo);

                    // Writes the saved copy, not the displayed list, back into the mail's workflow
                    // attachment.
                    MessageHelper.UpdateWorkflowAttachment(currentMail, tempWorkflowInfo);
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException("An unexpected error occured in adxRibbonButton_VerifyCompose_OnClick.", ex);
            }
            finally
            {
                comHelper.Release();
            }
        }

        /// <summary>
        /// Compose ribbon: the dialog may record a decision.
        /// </summary>
        private void adxRibbonButton_VerifyCompose_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            try
            {
                this.Verify_OnClick(sender, control, pressed, false);
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Error while verifying mail. for further information see the inner exception.", ex);
            }
        }

        /// <summary>
        /// Read ribbon: the dialog only shows the workflow.
        /// </summary>
        private void adxRibbonButton_VerifyRead_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            try
            {
                this.Verify_OnClick(sender, control, pressed, true);
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Error while verifying mail. for further information see the inner exception.", ex);
            }
        }

        /// <summary>
        /// Archive needs an active inspector with a mail, a .dalvilio attachment, unchanged PDFs
        /// and a last verification that is approved; each failed check returns, some of them with a
        /// message.
        /// </summary>
        private void adxRibbonButton_Archive_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            try
            {
                ArchiveObjectInfo workflowInfo = null;

                using (var comHelper = new COMHelper())
                {
                    Inspector selectedItemInspector = this.OutlookApp.ActiveInspector();

                    if (selectedItemInspector != null)
                    {
                        var selectedMail = selectedItemInspector.CurrentItem as MailItem;
                        comHelper.Add(selectedMail);

                        if (selectedMail != null)
                        {
                            if (MessageHelper.IsWorkflowFileAttached(selectedMail))
                            {
                                _logger.Trace("Workflow file is attached.");
                                workflowInfo = MessageHelper.GetArchiveObjectInfoFromWorkflowAttachment(selectedMail);
                            }
                            else
                            {
                                _logger.Trace("No workflow file is attached.");
                            }

                            if (workflowInfo == null)
                            {
                                return;
                            }

                            _logger.Trace("Current workflow item: {0} {1} {2}", workflowInfo.MsgFilename, workflowInfo.AttachmentsInfo != null ? workflowInfo.AttachmentsInfo.Count.ToString() : "0", workflowInfo.VerificationsInfo != null ? workflowInfo.VerificationsInfo.Count.ToString() : "0");

                            if (!this.ValidateCurrentPDFFiles(selectedMail, workflowInfo))
                            {
                                MessageBoxHelper.ShowInfo(DalviLioArchivio.Verify.Common.Resources.StringResources.AddinModule_Verify_OnClick_PDFAttachmentsWereModified);
                                return;
                            }

                            // Only the last entry counts, because the loop overwrites approved
                            // each time. An empty list leaves it false and shows the not-verified
                            // message; a null list returns without any message.
                            if (workflowInfo.VerificationsInfo != null)
                            {
                                var approved = false;
                                foreach (VerificationInfo verificationInfo in workflowInfo.VerificationsInfo)
                                {
                                    approved = verificationInfo.IsApproved;
                                }
                                if (!approved)
                                {
                                    MessageBoxHelper.ShowInfo(DalviLioArchivio.Verify.Common.Resources.StringResources.AddinModule_adxRibbonButton_Archive_OnClick_CannotArchiveWorkflowNotVerified);
                                    return;
                                }
                            }
                            else
                            {
                                return;
                            }

                            Attachments attachments = selectedMail.Attachments;
                            comHelper.Add(attachments);

                            // Attachments are only registered with COMHelper here, so they are
                            // disposed with the using block after the dialog closes.
                            for (int i = 1; i <= attachments.Count; i++)
                            {
                                Attachment attachment = attachments[i];
                                comHelper.Add(attachment);
                            }

                            // Called inside the using block, so the mail and its attachments stay
                            // valid while the modal upload dialog is open.
                            this.ShowForm(selectedMail, workflowInfo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Error while archive function. For further information see the inner exception.", ex);
            }
        }

        /// <summary>
        /// The upload dialog gets a callback that builds the merged PDF from the mail and the info
        /// it passes; the callback shows an error when merging fails and returns the result to the
        /// dialog.
        /// </summary>
        private void ShowForm(MailItem mail, ArchiveObjectInfo workflowInfo)
        {
            try
            {
                var form = new FTPDialoguebox(
                 mail,
                 this.HostMajorVersion,
                 workflowInfo,
                 (info) =>
                 {                        
                     var result = this.CreateCombinedPDF(mail, info);
                     
                     if (!result)
                     {
                         MessageBoxHelper.ShowError(DalviLioArchivio.Verify.Common.Resources.StringResources.AddinModule_ShowForm_PDFMergeFailed);
                      }

                     return result;
                 });

                form.ShowDialog();                        
                return;
            }
            catch (GUIWorker.Exceptions.BaseException bex)
            {
                _logger.ErrorException("Error on upload. For further information see the inner exception.", bex);
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Undefined_Error", ex);
            }
        }

        /// <summary>
        /// Returns false on any exception, so the callback in ShowForm shows the merge error.
        /// </summary>
        private bool CreateCombinedPDF(MailItem mail, ArchiveObjectInfo workflowInfo)
        {
            var result = false;

            try
            {
                using (var comHelper = new COMHelper())
                {
                    Attachments attachments = mail.Attachments;
                    comHelper.Add(attachments);

                    var filenames = new List<string>();

                    for (int i = 1; i <= attachments.Count; i++)
                    {
                        Attachment attachment = attachments[i];
                        comHelper.Add(attachment);

                        // Detects PDFs by DisplayName, while the button update and ItemSend check
                        // FileName.
                        if (attachment.DisplayName.ToLower().EndsWith(".pdf"))
                        {
                            // Files are named after the 1-based attachment index. Example:
                            // attachments x.dalvilio, a.pdf, b.pdf save 2.pdf and 3.pdf, then the
                            // final page is added, so the merge order is 2.pdf, 3.pdf,
                            // finalmerged.pdf.
                            var filename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Contoso Labs", "DalviLioArchivio", i.ToString() + ".pdf");
                            attachment.SaveAsFile(filename);
                            filenames.Add(filename);
                        }
                    }

                    var combinedFilename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Contoso Labs", "DalviLioArchivio", "merged.pdf");
										// PdfFilename, UploadTime and MsgFilename are set before
										// GenerateFinalPagePdf, so the final page is built from
										// the updated info.
										workflowInfo.PdfFilename = combinedFilename;

                    workflowInfo.UploadTime = DateTime.Now;
                    workflowInfo.MsgFilename = mail.Subject;
					PdfHelper.GenerateFinalPagePdf(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Contoso Labs", "DalviLioArchivio", "finalmerged.pdf"), workflowInfo);
					// Added after the attachments, so the generated page becomes the last page of
					// merged.pdf.
					filenames.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Contoso Labs", "DalviLioArchivio", "finalmerged.pdf"));

                    result = PdfHelper.MergePdfs(filenames.ToArray(), combinedFilename);
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Error while creating merged pdf.", ex);
            }
            return result;
        }


        /// <summary>
        /// Returns whether the last entry's Employee equals currentUser, since each loop pass
        /// overwrites the result. Example: [A, B] with B gives true, [B, A] with B gives false; an
        /// empty or null list gives false.
        /// </summary>
        private bool LastWorkflowItemIsCurrentUser(ArchiveObjectInfo workflowInfo, string currentUser)
        {
            if (workflowInfo.VerificationsInfo != null)
            {
                var result = false;
                foreach (VerificationInfo info in workflowInfo.VerificationsInfo)
                {
                    if (info.Employee == currentUser)
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                    }
                }
                return result;
            }
            return false;
        }

        /// <summary>
        /// Each recorded attachment must match a current PDF attachment by both file name and
        /// checksum; extra current PDFs are allowed. An empty record list returns true, and an
        /// exception returns false.
        /// </summary>
        private bool ValidateCurrentPDFFiles(MailItem mail, ArchiveObjectInfo workflowInfo)
        {
            try
            {
                var result = true;

                using (var comHelper = new COMHelper())
                {
                    var tempPdfInfoList = MessageHelper.GetPdfAttachmentsInfo(mail);

                    foreach (var referenceAttachmentInfo in workflowInfo.AttachmentsInfo)
                    {
                        var found = false;
                        foreach (var currentAttachmentInfo in tempPdfInfoList)
                        {
                            if (referenceAttachmentInfo.Filename == currentAttachmentInfo.Filename
                                && referenceAttachmentInfo.Checksum == currentAttachmentInfo.Checksum)
                            {
                                found = true;
                            }
                        }
                        // A single missing or changed file makes the result false, but the loop
                        // still checks the remaining entries.
                        if (!found)
                        {
                            result = false;
                        }
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Unexpected error while validation of pdf files. For further Information see the inner exception.", ex);
            }
            return false;
        }




        /// <summary>
        /// Connects only when exactly one item is selected and it is a mail; any other selected
        /// item is released at once.
        /// </summary>
        private void ConnectToSelectedItem(object explorer)
        {
            Selection selection = null;
            try
            {
                selection = (explorer as Explorer).Selection;
                if (selection.Count == 1)
                {
                    var item = selection[1];
                    if (item is _MailItem)
                    {
                        _outlookItemEvents.ConnectTo(item, true);
                        _logger.Info("Successfully connected to Explorer events.");
                    }
                    else
                    {
                        Marshal.ReleaseComObject(item);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Error connecting to Explorer events!", ex);
            }
            finally
            {
                // The Selection COM object is released in every case, including after a failed
                // connect.
                if (selection != null)
                {
                    Marshal.ReleaseComObject(selection);
                }
            }
        }

        /// <summary>
        /// Inits the logger.
        /// </summary>
        private void InitLogger()
        {
            // Reads NLog.config from the assembly's folder and not from Outlook's working
            // directory; InitLogger must run before other startup steps log.
            LogManager.Configuration = new XmlLoggingConfiguration(Path.Combine(PathHelper.AssemblyPath, "NLog.config"));
            // The version and app name are placed in the global context, so NLog layouts can refer
            // to them.
            NLog.GlobalDiagnosticsContext.Set("version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
			NLog.GlobalDiagnosticsContext.Set("appname", "DalviLioArchivio\\Verify");
            _logger.Trace("Logger init passed.");
        }

        #endregion Methods 
    }
}
