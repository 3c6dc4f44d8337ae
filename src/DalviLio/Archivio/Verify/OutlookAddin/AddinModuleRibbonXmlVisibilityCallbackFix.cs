namespace DalviLio.Archivio.Verify.OutlookAddin
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    using AddinExpress.MSO;

    /// <summary>
    /// Strips the getVisible callbacks from the module's ribbon XML for the listed ribbons, so
    /// Outlook shows their controls without asking the add-in back.
    /// </summary>
    public static class AddinModuleRibbonXmlVisibilityCallbackFix
    {
        public static void ApplyFix(ADXAddinModule module, List<string> ribbonIds)
        {
            module.OnRibbonBeforeLoad += (sender, e) =>
            {
                if (ribbonIds.Contains(e.RibbonID))
                {
                    var xml = XDocument.Parse(e.Xml);
                    xml.Descendants().Attributes("getVisible").Remove();
                    e.Xml = xml.ToString();
                }
            };
        }
    }
}
