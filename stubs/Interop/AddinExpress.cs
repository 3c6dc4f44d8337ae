// Stand-in for Add-in Express (AddinExpress.MSO), which no package registry serves: the types
// that AddinModule uses, and what a host needs to drive a module as Outlook and Add-in Express
// do (connect, ribbon XML and its callbacks, Outlook and item events, registration).
// Exceptions thrown by the module's handlers are printed here, so the host goes on.
namespace AddinExpress.MSO
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using System.Xml.Linq;
    using Microsoft.Office.Interop.Outlook;
    using Microsoft.Win32;

    public enum ADXOfficeHostApp { ohaOutlook }

    [Flags]
    public enum ADXRibbons { msrOutlookMailRead = 1, msrOutlookMailCompose = 2 }

    public enum ADXRibbonXControlSize { Regular, Large }

    public delegate void ADXEvents_EventHandler(object sender, EventArgs e);
    public delegate void ADXRibbonOnAction_EventHandler(object sender, IRibbonControl control, bool pressed);
    public delegate void ADXRibbonBeforeLoad_EventHandler(object sender, ADXRibbonBeforeLoadEventArgs e);
    public delegate void ADXOlItemSend_EventHandler(object sender, ADXOlItemSendEventArgs e);
    public delegate void ADXOlInspector_EventHandler(object sender, object inspector, string folderName);
    public delegate void ADXOlExplorer_EventHandler(object sender, object explorer);

    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
    }

    public class ADXRibbonBeforeLoadEventArgs : EventArgs
    {
        public string RibbonID { get; internal set; }
        public string Xml { get; set; }
    }

    public class ADXOlItemSendEventArgs : EventArgs
    {
        public object Item { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class ADXAddinModule : Component
    {
        public const string AddinsKey = @"Software\Microsoft\Office\Outlook\Addins\";
        public static readonly XNamespace CustomUINamespace = "http://schemas.microsoft.com/office/2009/07/customui";
        private static readonly Dictionary<string, ADXRibbons> RibbonIds = new Dictionary<string, ADXRibbons>
        {
            { "Microsoft.Outlook.Mail.Read", ADXRibbons.msrOutlookMailRead },
            { "Microsoft.Outlook.Mail.Compose", ADXRibbons.msrOutlookMailCompose },
        };

        public static ADXAddinModule CurrentInstance { get; private set; }
        public object HostApplication { get; private set; }
        public int HostMajorVersion { get; private set; }
        public string AddinName { get; set; }
        public bool RegisterForAllUsers { get; set; }
        public ADXOfficeHostApp SupportedApps { get; set; }

        public event ADXEvents_EventHandler AddinStartupComplete;
        public event ADXRibbonBeforeLoad_EventHandler OnRibbonBeforeLoad;

        public virtual IContainer GetContainer()
        {
            return null;
        }

        public virtual void UninstallControls()
        {
        }

        /// <summary>
        /// Always writes under HKEY_CURRENT_USER and ignores RegisterForAllUsers; Add-in Express
        /// registers under HKEY_LOCAL_MACHINE when RegisterForAllUsers is set.
        /// </summary>
        public static void ADXRegister(Type t)
        {
            var module = (ADXAddinModule)Activator.CreateInstance(t);
            using (var key = Registry.CurrentUser.CreateSubKey(AddinsKey + Marshal.GenerateProgIdForType(t)))
            {
                key.SetValue("FriendlyName", module.AddinName);
                key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
                key.SetValue("Assembly", t.Assembly.Location);
            }
        }

        public static void ADXUnregister(Type t)
        {
            Registry.CurrentUser.DeleteSubKeyTree(AddinsKey + Marshal.GenerateProgIdForType(t), false);
        }

        public void Connect(object hostApplication, int hostMajorVersion)
        {
            this.HostApplication = hostApplication;
            this.HostMajorVersion = hostMajorVersion;
            CurrentInstance = this;
            Guarded(() => this.AddinStartupComplete?.Invoke(this, EventArgs.Empty));
        }

        public IEnumerable<T> Components<T>()
        {
            return this.GetContainer().Components.OfType<T>();
        }

        public string GetCustomUI(string ribbonId)
        {
            ADXRibbons ribbon;
            RibbonIds.TryGetValue(ribbonId, out ribbon);
            var tabs = this.Components<ADXRibbonTab>().Where(c => (c.Ribbons & ribbon) != 0).Select(c => c.ToXml(ribbon));
            var e = new ADXRibbonBeforeLoadEventArgs
            {
                RibbonID = ribbonId,
                Xml = new XElement(CustomUINamespace + "customUI", new XElement(CustomUINamespace + "ribbon", new XElement(CustomUINamespace + "tabs", tabs))).ToString()
            };
            Guarded(() => this.OnRibbonBeforeLoad?.Invoke(this, e));
            return e.Xml;
        }

        public bool GetVisible(string controlId)
        {
            return this.Control(controlId).Visible;
        }

        public bool GetEnabled(string controlId)
        {
            return this.Control(controlId).Enabled;
        }

        public void OnAction(string controlId, object context)
        {
            var button = (ADXRibbonButton)this.Control(controlId);
            Guarded(() => button.Click(new RibbonControl { Id = controlId, Context = context }));
        }

        internal static void Guarded(Action handler)
        {
            try
            {
                handler();
            }
            catch (System.Exception ex)
            {
                Console.Error.WriteLine("Add-in handler failed: {0}: {1}", ex.GetType().Name, ex.Message);
            }
        }

        private ADXRibbonControl Control(string controlId)
        {
            return this.Components<ADXRibbonControl>().First(c => c.Id == controlId);
        }

        private class RibbonControl : IRibbonControl
        {
            public string Id { get; set; }
            public object Context { get; set; }
        }
    }

    public abstract class ADXRibbonControl : Component
    {
        protected ADXRibbonControl(IContainer container)
        {
            container.Add(this);
        }

        public string Id { get; set; }
        public string Caption { get; set; }
        public ADXRibbons Ribbons { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public Color ImageTransparentColor { get; set; }
        public List<ADXRibbonControl> Controls { get; } = new List<ADXRibbonControl>();

        internal virtual XElement ToXml(ADXRibbons ribbon)
        {
            var name = this is ADXRibbonTab ? "tab" : this is ADXRibbonGroup ? "group" : "button";
            var idMso = (this as ADXRibbonTab)?.IdMso;
            var element = new XElement(
                ADXAddinModule.CustomUINamespace + name,
                idMso != null ? new XAttribute("idMso", idMso) : new XAttribute("id", this.Id),
                idMso != null ? null : new XAttribute("label", this.Caption),
                new XAttribute("getVisible", "GetVisible"));
            if (this is ADXRibbonButton)
            {
                element.Add(new XAttribute("getEnabled", "GetEnabled"), new XAttribute("onAction", "OnAction"));
            }
            element.Add(this.Controls.Where(c => (c.Ribbons & ribbon) != 0).Select(c => c.ToXml(ribbon)));
            return element;
        }
    }

    public class ADXRibbonTab : ADXRibbonControl
    {
        public ADXRibbonTab(IContainer container) : base(container) { }

        public string IdMso { get; set; }
    }

    public class ADXRibbonGroup : ADXRibbonControl
    {
        public ADXRibbonGroup(IContainer container) : base(container) { }
    }

    public class ADXRibbonButton : ADXRibbonControl
    {
        public ADXRibbonButton(IContainer container) : base(container) { }

        public int Image { get; set; }
        public ImageList ImageList { get; set; }
        public ADXRibbonXControlSize Size { get; set; }

        public event ADXRibbonOnAction_EventHandler OnClick;

        internal void Click(IRibbonControl control)
        {
            this.OnClick?.Invoke(this, control, false);
        }
    }

    public class ADXOutlookAppEvents : Component
    {
        public ADXOutlookAppEvents(IContainer container)
        {
            container.Add(this);
        }

        public event ADXOlItemSend_EventHandler ItemSend;
        public event ADXOlInspector_EventHandler InspectorActivate;
        public event ADXOlExplorer_EventHandler ExplorerActivate;
        public event ADXOlExplorer_EventHandler ExplorerClose;

        public bool RaiseItemSend(object item)
        {
            var e = new ADXOlItemSendEventArgs { Item = item };
            ADXAddinModule.Guarded(() => this.ItemSend?.Invoke(this, e));
            return e.Cancel;
        }

        public void RaiseInspectorActivate(object inspector, string folderName)
        {
            ADXAddinModule.Guarded(() => this.InspectorActivate?.Invoke(this, inspector, folderName));
        }

        public void RaiseExplorerActivate(object explorer)
        {
            ADXAddinModule.Guarded(() => this.ExplorerActivate?.Invoke(this, explorer));
        }

        public void RaiseExplorerClose(object explorer)
        {
            ADXAddinModule.Guarded(() => this.ExplorerClose?.Invoke(this, explorer));
        }
    }

    public abstract class ADXOutlookItemEvents
    {
        private MailItem item;

        protected ADXOutlookItemEvents(ADXAddinModule module)
        {
            this.Module = module;
        }

        public ADXAddinModule Module { get; }

        public object ItemObj
        {
            get { return this.item; }
        }

        /// <summary>
        /// eventClassReleasesComObject is ignored and only MailItem objects get connected here; in
        /// Add-in Express a true flag makes the class release the connected COM object on
        /// disconnect, and other Outlook items can be connected too.
        /// </summary>
        public void ConnectTo(object item, bool eventClassReleasesComObject)
        {
            this.RemoveConnection();
            this.item = item as MailItem;
            if (this.item != null)
            {
                this.item.AttachmentAdd += this.OnAttachmentAdd;
                this.item.AttachmentRemove += this.OnAttachmentRemove;
            }
        }

        public void RemoveConnection()
        {
            if (this.item != null)
            {
                this.item.AttachmentAdd -= this.OnAttachmentAdd;
                this.item.AttachmentRemove -= this.OnAttachmentRemove;
                this.item = null;
            }
        }

        public abstract void ProcessAttachmentAdd(object attachment);

        public abstract void ProcessAttachmentRemove(object attachment);

        private void OnAttachmentAdd(Attachment attachment)
        {
            ADXAddinModule.Guarded(() => this.ProcessAttachmentAdd(attachment));
        }

        private void OnAttachmentRemove(Attachment attachment)
        {
            ADXAddinModule.Guarded(() => this.ProcessAttachmentRemove(attachment));
        }
    }
}
