namespace caltevia.Common.Core
{
    using System.IO;

    public static class PathHelper
    {
        /// <summary>
        /// The folder of the add-in's assembly, where its configuration and images lie.
        /// </summary>
        public static string AssemblyPath
        {
            get { return Path.GetDirectoryName(typeof(PathHelper).Assembly.Location); }
        }
    }
}
