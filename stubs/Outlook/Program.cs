// The Outlook stand-in program: registers add-ins as regasm does, or loads the registered ones
// and lets a user drive them with one command a line on standard input.
namespace OutlookStandIn
{
    using System;
    using System.Linq;

    public static class Program
    {
        private const string Usage = "commands: compose [subject], to <address>, attach <file>, detach <name>, send, list, select <n>, open <n>, ribbon, click <label>, save <folder>, close, quit";

        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length == 2 && (args[0] == "register" || args[0] == "unregister"))
            {
                OutlookHost.Register(args[1], args[0] == "register");
                Console.WriteLine(args[0] + "ed " + args[1]);
                return 0;
            }

            var language = Array.IndexOf(args, "--language") is int l && l >= 0 ? int.Parse(args[l + 1]) : 1033;
            var user = Array.IndexOf(args, "--user") is int u && u >= 0 ? args[u + 1] : Environment.UserName;
            var host = new OutlookHost(language, user);
            host.LoadRegistered();
            Console.WriteLine("Loaded add-ins: " + string.Join(", ", host.Addins.Select(a => a.AddinName)));
            Console.WriteLine(Usage);

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                var command = line.Trim().Split(new[] { ' ' }, 2);
                var argument = command.Length > 1 ? command[1].Trim() : string.Empty;
                try
                {
                    Run(host, command[0], argument);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message);
                }
            }
            return 0;
        }

        private static void Run(OutlookHost host, string command, string argument)
        {
            switch (command)
            {
                case "compose": host.Compose(argument); break;
                case "to": host.Mail.To.Add(argument); break;
                case "attach": host.Mail.Attachments.Add(argument); break;
                case "detach": host.Mail.Files.First(a => a.FileName == argument).Delete(); break;
                case "send": Console.WriteLine(host.Send() ? "sent" : "sending cancelled"); break;
                case "list":
                    for (int i = 0; i < host.Mails.Count; i++)
                    {
                        var mail = host.Mails[i];
                        Console.WriteLine("{0}: {1} to {2} [{3}]", i + 1, mail.Subject, string.Join(", ", mail.To), string.Join(", ", mail.Files.Select(a => a.FileName)));
                    }
                    break;
                // Sets the selection without raising SelectionChange, unlike selecting a mail in
                // Outlook.
                case "select": host.App.Explorer.Selected = host.Mails[int.Parse(argument) - 1]; break;
                case "open": host.Open(int.Parse(argument)); break;
                case "ribbon":
                    foreach (var button in host.Ribbon())
                    {
                        Console.WriteLine("{0}: {1}{2}", button.Label, button.Enabled ? "enabled" : "disabled", button.Visible ? string.Empty : ", hidden");
                    }
                    break;
                case "click": host.Click(argument); break;
                case "save": host.SaveAttachments(argument); break;
                case "close": host.Close(); break;
                default: Console.WriteLine(Usage); break;
            }
        }
    }
}
