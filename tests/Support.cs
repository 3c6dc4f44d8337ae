// The jobs share the registry, the add-in's folder and the Windows Forms message loop.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DalviLio.Archivio.Verify.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows.Forms;
    using PdfSharpCore.Pdf;

    /// <summary>
    /// Answers the modal windows that a job opens: message boxes are read and closed, any other
    /// form is handed to Answer once, which closes it unless a test says otherwise.
    /// </summary>
    internal sealed class ModalAnswer : IDisposable
    {
        private readonly Timer timer = new Timer { Interval = 100 };
        private readonly HashSet<Form> seen = new HashSet<Form>();

        public ModalAnswer()
        {
            this.timer.Tick += (sender, e) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().Where(this.seen.Add).ToList())
                {
                    // Mono's message box draws its text and keeps it in this field.
                    var message = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form);
                    if (message != null)
                    {
                        this.Messages.Add((string)message);
                    }
                    var answer = message != null ? f => f.Close() : this.Answer;
                    form.BeginInvoke(new Action(() => answer(form)));
                }
            };
            this.timer.Start();
        }

        public List<string> Messages { get; } = new List<string>();

        public Action<Form> Answer { get; set; } = form => form.Close();

        public void Dispose()
        {
            this.timer.Dispose();
        }
    }

    internal static class Files
    {
        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "verify-tests", Guid.NewGuid().ToString("N"))).FullName;
        }

        public static string Pdf(string name, int pages)
        {
            var path = Path.Combine(NewFolder(), name);
            using (var document = new PdfDocument())
            {
                for (int i = 0; i < pages; i++)
                {
                    document.AddPage();
                }
                document.Save(path);
            }
            return path;
        }

        public static string Text(string pdf)
        {
            using (var process = Process.Start(new ProcessStartInfo("pdftotext", "-layout \"" + pdf + "\" -") { RedirectStandardOutput = true, UseShellExecute = false }))
            {
                return process.StandardOutput.ReadToEnd();
            }
        }
    }
}
