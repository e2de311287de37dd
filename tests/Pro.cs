/*
 * Test helpers that give each test its own copy of the fixtures and drive the host through
 * redirected console input and output.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

// The host's state is static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValteZo.Tests
{
    // Runs the example host, as a user does, on a fresh copy of the fixtures.
    public static class Pro
    {
        /// <summary>
        /// Copies every file under data, keeping subfolders, into a new temporary folder, so files
        /// a test edits or deletes never reach another test.
        /// </summary>
        public static string Data()
        {
            string source = Path.Combine(AppContext.BaseDirectory, "data");
            string dir = Directory.CreateTempSubdirectory("valtezo").FullName;
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(dir, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return dir;
        }

        public static string Run(string dir, string input, params string[] data)
        {
            var output = new StringWriter();
            Console.SetOut(output);
            Console.SetIn(new StringReader(input));
            // The project file M01.aprx goes first, then each data path resolved against the copy.
            Program.Main(data.Select(d => Path.Combine(dir, d)).Prepend(Path.Combine(dir, "M01.aprx")).ToArray());
            return output.ToString();
        }
    }
}
