/*
 * Picks a unique path under the system temp folder for a file that callers fill and read, and
 * removes that file when the object is disposed. The constructor chooses either a GUID-named file
 * directly in the temp folder or, when a caller name is given, that name inside a new GUID-named
 * subfolder. The constructor creates only that subfolder, never the file; the write methods create
 * it. Dispose calls TryDelete, which deletes at once or, when ForceDelayDeletionUntilReboot is set
 * or deletion throws, asks Windows through MoveFileEx to remove the file and folder at the next
 * restart.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using caltevia.Common.Core.Logging;

namespace caltevia.Common.Core.Helper
{
    /// <summary>
    /// Generates a temporary file and handles its deletion
    /// automatically when the object is disposed.
    /// </summary>
    public class TemporaryFile : IDisposable
    {
        #region Private properties

        /// <summary>
        /// Logging framework.
        /// </summary>
        private readonly static ILogger _logger = LogProvider.Current;

        private readonly string _filename;
        /// <summary>
        /// Set only when a caller name is given; otherwise it stays null, so every folder step in
        /// TryDelete is skipped.
        /// </summary>
        private readonly string _directoryName;
        private bool _forceDelayDeletionUntilReboot;

        /// <summary>
        /// These bit values go straight to MoveFileEx, so they must match the Win32 move flags;
        /// only DelayUntilReboot is used here.
        /// </summary>
        [Flags]
        private enum MoveFileFlags
        {
            None = 0,
            ReplaceExisting = 1,
            CopyAllowed = 2,
            DelayUntilReboot = 4,
            WriteThrough = 8,
            CreateHardlink = 16,
            FailIfNotTrackable = 32
        }

        /// <summary>
        /// Called with a null new name and DelayUntilReboot, it registers the path for removal at
        /// the next restart instead of moving it.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

        #endregion

        #region Public properties

        public string Filename { get { return _filename; } }
        /// <summary>
        /// Read only when TryDelete runs, so it can be changed at any point before disposal.
        /// </summary>
        public bool ForceDelayDeletionUntilReboot { 
            get { return _forceDelayDeletionUntilReboot; } 
            set { 
                _forceDelayDeletionUntilReboot = value; 
            } 
        }

        public byte[] GetBinaryContents()
        {
            return File.ReadAllBytes(_filename);
        }

        /// <summary>
        /// Creates the file or overwrites it, since the constructor never creates it.
        /// </summary>
        public void WriteBinaryContents(byte[] contents)
        {
            File.WriteAllBytes(_filename, contents);
        }

        public void WriteTextContents(string contents)
        {
            File.WriteAllText(_filename, contents);
        }

	    #endregion

        #region Additional functions
        
        /// <summary>
        /// Returns true when the file is gone, was never written, or is scheduled for removal;
        /// false only when a reboot-time registration fails.
        /// </summary>
        public bool TryDelete()
        {
            try
            {
                if (File.Exists(_filename))
                {
                    // Check flag setting
                    if (ForceDelayDeletionUntilReboot)
                    {
                        if (!MoveFileEx(_filename, null, MoveFileFlags.DelayUntilReboot))
                        {
                            return false;
                        }
                        else
                        {
                            // The folder is registered after its file so that the folder is
                            // already empty when its turn comes at restart.
                            if (!String.IsNullOrWhiteSpace(_directoryName))
                            {
                                if (!MoveFileEx(_directoryName, null, MoveFileFlags.DelayUntilReboot))
                                {
                                    return false;
                                }
                            }
                        }                        
                    }
                    else
                    {                        
                        File.Delete(_filename);
                        if (!String.IsNullOrWhiteSpace(_directoryName))
                        {
                            // This delete is not recursive, so any other content in the folder
                            // makes it throw and sends control to the reboot fallback below.
                            Directory.Delete(_directoryName);
                        }
                    }
                }
                else
                {
                    // There is no file to remove, so this counts as success; a folder created for
                    // it is removed all the same.
                    if (!String.IsNullOrWhiteSpace(_directoryName) && Directory.Exists(_directoryName))
                    {
                        Directory.Delete(_directoryName);
                    }
                    return true;
                }                
            }
            catch (Exception)
            {
                // Any exception from the immediate path, such as a locked file, falls back to
                // reboot-time removal of the file and then its folder.
                if (!MoveFileEx(_filename, null, MoveFileFlags.DelayUntilReboot))
                {
                    return false;
                }
                else
                {
                    if (!String.IsNullOrWhiteSpace(_directoryName))
                    {
                        if (!MoveFileEx(_directoryName, null, MoveFileFlags.DelayUntilReboot))
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }        

        #endregion

        #region Constructor

        /// <summary>
        /// Leading dots are stripped, so ".csv" and "csv" behave alike; with filename "report" and
        /// extension ".csv" the path becomes the temp folder, a 32-hex-digit folder, then
        /// "report.csv".
        /// </summary>
        public TemporaryFile(string extension = "tmp", string filename = "")
        {
            if(extension.StartsWith("."))
            {
                extension = extension.TrimStart('.');
            }

            string tempPath = Path.GetTempPath();

            // If filename is empy, use default naming
            if (String.IsNullOrWhiteSpace(filename))
            {
                // Setup file name
                _filename = Path.Combine(tempPath, string.Format("{0}.{1}",
                    Guid.NewGuid().ToString("N"), extension));

                // The "N" GUID format gives 32 hex digits without hyphens; the loop keeps drawing
                // new ones until no file exists at that path.
                while (File.Exists(_filename))
                {
                    _filename = Path.Combine(tempPath, string.Format("{0}.{1}",
                        Guid.NewGuid().ToString("N"), extension));
                }
            }
            else
            {
                // Set up directory name
                _directoryName = Path.Combine(tempPath, Guid.NewGuid().ToString("N"));

                // Setup file name
                _filename = Path.Combine(_directoryName, string.Format("{0}.{1}",
                    filename, extension));

                // Ensure it's really unique
                while (File.Exists(_filename))
                {
                    // Each retry draws a new folder, because the clash was on the full file path
                    // inside the previous folder.
                    _directoryName = Path.Combine(tempPath, Guid.NewGuid().ToString("N"));
                    _filename = Path.Combine(_directoryName, string.Format("{0}.{1}",
                        filename, extension));
                }

                // Create directory
                Directory.CreateDirectory(_directoryName);
            }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Deletes the temporary file
        /// </summary>
        public void Dispose()
        {
            // The result of TryDelete is discarded, so disposal never reports whether removal
            // succeeded.
            TryDelete();
        }

        #endregion
    }
}
