// Outlook's part for the Outlook stand-in program: loads registered add-ins, connects them and
// raises the events that Outlook raises when a user composes, sends and opens mails.
namespace OutlookStandIn
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Xml.Linq;
    using AddinExpress.MSO;
    using Microsoft.Win32;

    public class RibbonButton
    {
        public ADXAddinModule Module { get; set; }
        public string Id { get; set; }
        public string Label { get; set; }
        public bool Visible { get; set; }
        public bool Enabled { get; set; }
    }

    public class OutlookHost
    {
        public const int HostMajorVersion = 16;
        private static readonly XNamespace Ns = ADXAddinModule.CustomUINamespace;
        private static readonly HashSet<string> AddinFolders = new HashSet<string>();

        static OutlookHost()
        {
            // An add-in's dependencies are found in its own folder, whatever version it asks
            // for, as when Outlook loads it with its folder as application base.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => AddinFolders
                .Select(folder => Path.Combine(folder, new AssemblyName(e.Name).Name + ".dll"))
                .Where(File.Exists)
                .Select(Assembly.LoadFrom)
                .FirstOrDefault();
        }

        public OutlookHost(int uiLanguage, string userName)
        {
            this.App = new OutlookApplication(uiLanguage, userName) { Explorer = new OutlookExplorer() };
        }

        public OutlookApplication App { get; }
        public List<ADXAddinModule> Addins { get; } = new List<ADXAddinModule>();
        public List<OutlookMail> Mails { get; } = new List<OutlookMail>();
        public OutlookMail Mail => (OutlookMail)this.App.Inspector.CurrentItem;

        private IEnumerable<ADXOutlookAppEvents> Events => this.Addins.SelectMany(m => m.Components<ADXOutlookAppEvents>());

        /// <summary>
        /// Calls the [ComRegisterFunction] or [ComUnregisterFunction] methods of the add-in modules
        /// in an assembly, as regasm does.
        /// </summary>
        public static void Register(string addinPath, bool register)
        {
            // Only the register functions are called here; regasm also writes each COM class's
            // CLSID and ProgId entries before calling them.
            var attribute = register ? typeof(ComRegisterFunctionAttribute) : typeof(ComUnregisterFunctionAttribute);
            foreach (var type in AddinModuleTypes(addinPath))
            {
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Where(m => m.IsDefined(attribute)))
                {
                    method.Invoke(null, new object[] { type });
                }
            }
        }

        public void LoadRegistered()
        {
            // Only the current user's key and LoadBehavior 3 are read here; Outlook also loads
            // add-ins listed under the local machine key.
            using (var addins = Registry.CurrentUser.OpenSubKey(ADXAddinModule.AddinsKey))
            {
                foreach (var progId in addins?.GetSubKeyNames() ?? new string[0])
                {
                    using (var key = addins.OpenSubKey(progId))
                    {
                        if (key.GetValue("LoadBehavior") as int? == 3)
                        {
                            // Mono's registry gives key names back in lower case.
                            var type = AddinModuleTypes((string)key.GetValue("Assembly"))
                                .First(t => string.Equals(Marshal.GenerateProgIdForType(t), progId, StringComparison.OrdinalIgnoreCase));
                            this.Load((ADXAddinModule)Activator.CreateInstance(type));
                        }
                    }
                }
            }
        }

        public void Load(ADXAddinModule module)
        {
            this.Addins.Add(module);
            module.Connect(this.App, HostMajorVersion);
        }

        public OutlookMail Compose(string subject)
        {
            var mail = new OutlookMail { Subject = subject };
            this.Activate(mail, "Drafts");
            return mail;
        }

        /// <summary>
        /// Raises ItemSend; unless an add-in cancels, the mail becomes sent and its inspector
        /// closes.
        /// </summary>
        public bool Send()
        {
            var mail = this.Mail;
            if (this.Events.ToList().Any(e => e.RaiseItemSend(mail)))
            {
                return false;
            }
            mail.Sent = true;
            this.Mails.Add(mail);
            this.App.Inspector = null;
            return true;
        }

        public void Open(int number)
        {
            var mail = this.Mails[number - 1];
            // Selected changes without a SelectionChange event, which Outlook's explorer raises
            // when its selection changes.
            this.App.Explorer.Selected = mail;
            foreach (var e in this.Events)
            {
                e.RaiseExplorerActivate(this.App.Explorer);
            }
            this.Activate(mail, "Sent Items");
        }

        public void Close()
        {
            var explorer = this.App.Explorer;
            this.App.Explorer = null;
            foreach (var e in this.Events)
            {
                e.RaiseExplorerClose(explorer);
            }
        }

        /// <summary>
        /// The buttons of the active inspector's tab, from each add-in's ribbon XML and its
        /// callbacks.
        /// </summary>
        public List<RibbonButton> Ribbon()
        {
            var compose = !this.Mail.Sent;
            var ribbonId = compose ? "Microsoft.Outlook.Mail.Compose" : "Microsoft.Outlook.Mail.Read";
            var tabId = compose ? "TabNewMailMessage" : "TabReadMessage";
            var buttons = new List<RibbonButton>();
            foreach (var module in this.Addins)
            {
                var tabs = XDocument.Parse(module.GetCustomUI(ribbonId)).Descendants(Ns + "tab");
                foreach (var button in tabs.Where(t => (string)t.Attribute("idMso") == tabId).Descendants(Ns + "button"))
                {
                    var id = (string)button.Attribute("id");
                    // Enabled always comes from GetEnabled and a static visible attribute is
                    // ignored; Office calls getEnabled only where the XML names it, and hides a
                    // button whose visible attribute is false.
                    buttons.Add(new RibbonButton
                    {
                        Module = module,
                        Id = id,
                        Label = (string)button.Attribute("label"),
                        Visible = button.Attribute("getVisible") == null || module.GetVisible(id),
                        Enabled = module.GetEnabled(id)
                    });
                }
            }
            return buttons;
        }

        public void Click(string label)
        {
            var button = this.Ribbon().First(b => b.Label == label);
            button.Module.OnAction(button.Id, this.App.Inspector);
        }

        public void SaveAttachments(string folder)
        {
            Directory.CreateDirectory(folder);
            foreach (var attachment in this.Mail.Files)
            {
                attachment.SaveAsFile(Path.Combine(folder, attachment.FileName));
            }
        }

        private static IEnumerable<Type> AddinModuleTypes(string assemblyPath)
        {
            AddinFolders.Add(Path.GetDirectoryName(Path.GetFullPath(assemblyPath)));
            Type[] types;
            try
            {
                types = Assembly.LoadFrom(assemblyPath).GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Types built on what can't be loaded here (WPF under Mono) are left out.
                types = ex.Types;
            }
            return types.Where(t => t != null && typeof(ADXAddinModule).IsAssignableFrom(t));
        }

        private void Activate(OutlookMail mail, string folderName)
        {
            this.App.Inspector = new OutlookInspector(mail, this.App);
            foreach (var e in this.Events)
            {
                e.RaiseInspectorActivate(this.App.Inspector, folderName);
            }
        }
    }
}
