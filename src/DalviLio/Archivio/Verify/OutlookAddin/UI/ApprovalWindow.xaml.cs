/*
 * A WPF approval window whose constructor fills the title, labels, buttons and column headers from
 * the localized string resources after the XAML is loaded. Only Ok_Click changes the result,
 * setting it to true before closing the window.
 */
namespace DalviLio.Archivio.Verify.OutlookAddin.UI
{
    using System.Windows;

    using DalviLioArchivio.Verify.Common.Resources;

    public partial class ApprovalWindow : Window
    {
        /// <summary>
        /// Starts as false and only Ok_Click sets it to true, so any other way of closing leaves it
        /// false.
        /// </summary>
        public bool? result;

        public ApprovalWindow()
        {
            this.InitializeComponent();
            this.result = false;
            this.Title = StringResources.DalvilioArchivioVerify;
            this.attachments.Content = StringResources.Attachments;
            // The column indexes must match the column order declared in the XAML for files and
            // entries.
            this.files.Columns[0].Header = StringResources.File;
            this.files.Columns[1].Header = StringResources.DateCreated;
            this.files.Columns[2].Header = StringResources.Checksum;
            this.verify.Content = StringResources.Verify;
            this.entries.Columns[0].Header = StringResources.Time;
            this.entries.Columns[1].Header = StringResources.Employee;
            this.entries.Columns[2].Header = StringResources.Approval;
            this.entries.Columns[3].Header = StringResources.Comment;
            this.approval.Content = StringResources.Approval;
            this.comment.Content = StringResources.Comment;
            this.ok.Content = StringResources.Ok;
            this.cancel.Content = StringResources.Cancel;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            this.result = true;
            this.Close();
        }
    }
}
