/*
 * Checks both TemporaryFile constructors: an extension alone gives a file directly in the system
 * temp folder, while an extension and a name give a file in a folder of its own. Each test keeps
 * the path past the using block to confirm disposal removed it.
 */
namespace DalviLio.Archivio.Verify.Tests
{
    using System.IO;
    using caltevia.Common.Core.Helper;
    using Xunit;

    public class TemporaryFileTests
    {
        [Fact]
        public void UnnamedFileLiesInTheTempFolderUntilDisposed()
        {
            string filename;
            using (var file = new TemporaryFile(".pdf"))
            {
                filename = file.Filename;
                file.WriteTextContents("content");
                // GetTempPath ends in a separator, so appending one confirms the file sits
                // directly in the temp folder.
                Assert.Equal(Path.GetFullPath(Path.GetTempPath()), Path.GetDirectoryName(filename) + Path.DirectorySeparatorChar);
                Assert.EndsWith(".pdf", filename);
                Assert.Equal("content", File.ReadAllText(filename));
            }
            Assert.False(File.Exists(filename));
        }

        [Fact]
        public void NamedFileMakesAndDeletesItsOwnFolder()
        {
            string folder;
            using (var file = new TemporaryFile("dalvilio", "Workflow"))
            {
                folder = Path.GetDirectoryName(file.Filename);
                // The extension comes first: ("dalvilio", "Workflow") yields "Workflow.dalvilio".
                Assert.Equal("Workflow.dalvilio", Path.GetFileName(file.Filename));
                Assert.True(Directory.Exists(folder));
                file.WriteBinaryContents(new byte[] { 1, 2 });
                Assert.Equal(new byte[] { 1, 2 }, file.GetBinaryContents());
            }
            Assert.False(Directory.Exists(folder));
        }
    }
}
