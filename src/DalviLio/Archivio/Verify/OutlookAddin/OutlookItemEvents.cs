namespace DalviLio.Archivio.Verify.OutlookAddin
{
    using AddinExpress.MSO;

    using Microsoft.Office.Interop.Outlook;

    /// <summary>
    /// Keeps the ribbon buttons in step with the attachments of the connected mail.
    /// </summary>
    public class OutlookItemEvents : ADXOutlookItemEvents
    {
        public OutlookItemEvents(AddinModule module) : base(module)
        {
        }

        public override void ProcessAttachmentAdd(object attachment)
        {
            ((AddinModule)this.Module).UpdateButtonsState(this.ItemObj as MailItem);
        }

        public override void ProcessAttachmentRemove(object attachment)
        {
            ((AddinModule)this.Module).UpdateButtonsState(this.ItemObj as MailItem);
        }
    }
}
