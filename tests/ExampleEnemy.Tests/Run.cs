using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExampleEnemy.Tests
{
    /// <summary>Runs the example's host on a script in a fresh game folder and keeps what it printed.</summary>
    public sealed class Run
    {
        public readonly string Output;
        public readonly string Folder;
        public string[] Lines => Output.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();

        public Run(string script, string? config = null, string? pluginFolder = null)
        {
            Folder = Path.Combine(Path.GetTempPath(), "exampleenemy-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
            if (config != null) File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", "ExampleEnemy.cfg"), config);
            string before = Directory.GetCurrentDirectory();
            TextWriter console = Console.Out;
            var output = new StringWriter();
            try
            {
                Directory.SetCurrentDirectory(Folder);
                Console.SetOut(output);
                Host.Run(new StringReader(script), pluginFolder);
            }
            finally
            {
                Console.SetOut(console);
                Directory.SetCurrentDirectory(before);
            }
            Output = output.ToString();
        }

        /// <summary>A plug-in folder with a copy of the built DLL, for a bundle other than the built one.</summary>
        public string PluginCopy()
        {
            string folder = Path.Combine(Folder, "plugins");
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(Built, "ExampleEnemy.dll"), Path.Combine(folder, "ExampleEnemy.dll"));
            return folder;
        }

        public static readonly string Built = Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins", "ExampleEnemy");

        public string[] Statuses => Lines.Where(l => l.StartsWith("status ")).ToArray();

        /// <summary>A field of the n-th status line (from 0), such as state or scale.</summary>
        public string Status(int n, string field) => Regex.Match(Statuses[n], $@"\b{field}=(\S*)").Groups[1].Value;

        /// <summary>The creature's position in the n-th status line.</summary>
        public float[] Pos(int n) => Status(n, "pos").Split(',').Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();

        public float DistanceTo(int n, float x, float z) { float[] p = Pos(n); return MathF.Sqrt((p[0] - x) * (p[0] - x) + (p[2] - z) * (p[2] - z)); }

        public float Number(int n, string field) => float.Parse(Status(n, field).Split(',')[0], System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Times of the printed lines that contain the text.</summary>
        public float[] Times(string text) => Lines.Where(l => l.StartsWith("[") && l.Contains(text))
            .Select(l => float.Parse(l.Substring(1, l.IndexOf(']') - 1), System.Globalization.CultureInfo.InvariantCulture)).ToArray();

        public void Check(bool condition, string what) => Assert.True(condition, what + "\n" + Output);
    }
}
