namespace caltevia.Common.Core
{
    using System;
    using System.IO;

    public static class PathHelper
    {
        /// <summary>
        /// The folder of the add-in's assembly, where its configuration and images lie. The code
        /// base is taken, since a host may run a shadow copy of the assembly from elsewhere.
        /// </summary>
        public static string AssemblyPath
        {
            get { return Path.GetDirectoryName(new Uri(typeof(PathHelper).Assembly.CodeBase).LocalPath); }
        }
    }
}
