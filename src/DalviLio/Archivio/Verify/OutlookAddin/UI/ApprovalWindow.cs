// PLACEHOLDER - replaced by the XAML window
namespace DalviLio.Archivio.Verify.OutlookAddin.UI
{
    public class ApprovalWindow : System.Windows.Window
    {
        public bool? result;
    }
}
