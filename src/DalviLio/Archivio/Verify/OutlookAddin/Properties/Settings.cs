/*
 * Exposes the customer name as an application-scoped setting, read from the application
 * configuration with DalviLioArchivio as default, through one synchronized shared instance.
 */
namespace DalviLio.Archivio.Verify.OutlookAddin.Properties
{
    using System.Configuration;

    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting]
        [DefaultSettingValue("DalviLioArchivio")]
        public string CustomerName
        {
            get { return (string)this["CustomerName"]; }
        }
    }
}
