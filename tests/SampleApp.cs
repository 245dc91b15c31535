using System;
using System.IO;

namespace ObnoDex.Tests
{
    // A fresh copy of apps/Sample in its own temporary OBNODEX_ROOT: DataApplication caches per (root, id),
    // so every copy opens as a new application with a new database.
    public static class SampleApp
    {
        public const string Id = "sample";

        // Copies apps/Sample to <temp root>/Sample, points OBNODEX_ROOT at <temp root> and returns the copy's folder.
        public static string Copy()
        {
            string source = FindSource();
            string root = Path.Combine(Path.GetTempPath(), "obnodex-" + Guid.NewGuid().ToString("N"));
            string target = Path.Combine(root, "Sample");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Database files are not copied, so each copy builds its own database rather than
                // reusing the source's.
                if (file.EndsWith(".db"))
                    continue;
                // The + 1 skips the separator after the source folder, leaving the path relative
                // to apps/Sample.
                string copy = Path.Combine(target, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // The variable applies to the whole process, so a test calls Copy before opening the
            // application.
            Environment.SetEnvironmentVariable("OBNODEX_ROOT", root);
            return target;
        }

        public static string FindSource()
        {
            // The search walks up from the test binaries' folder and takes the first ancestor
            // holding apps/Sample. It throws when there is none.
            for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "apps", "Sample");
                if (Directory.Exists(candidate))
                    return candidate;
            }
            throw new DirectoryNotFoundException("apps/Sample");
        }
    }
}
