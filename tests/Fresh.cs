// Test helper: each test starts the host as a new run of the game would, in its own game folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BangBangExample;
using BangBangMod;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BangBangTests
{
    /// <summary>
    /// Everything written to Console while a Game lives goes to Output, and Dispose puts the
    /// earlier writer back and removes the game folder.
    /// </summary>
    public sealed class Game : IDisposable
    {
        public readonly Host Host;
        public readonly string Dir;
        public readonly StringWriter Output = new StringWriter();
        /// <summary>
        /// Captured as a field initializer, before the constructor redirects Console, so this is
        /// the writer that was in place before.
        /// </summary>
        private readonly TextWriter m_console = Console.Out;

        /// <summary>Starts the host with the config lines written first (section-free `key = value` lines go to the file's sections).</summary>
        public Game(string config = null, string language = "English")
        {
            // Tests share Console and all static state, so the assembly runs them one at a time,
            // and static state is put back before every start.
            Statics.Restore();
            Dir = Path.Combine(Path.GetTempPath(), "bangbang-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            if (config != null)
            {
                // A first start writes the defaults; the edited values are read back by this start.
                var first = new Host(Dir, language);
                // Silences the first start so that Output holds only the start the test uses.
                Console.SetOut(TextWriter.Null);
                first.Start(); first.Quit();
                Statics.Restore();
                string path = Path.Combine(Dir, "BepInEx", "config", BangBangPlugin.PluginGUID + ".cfg");
                var lines = File.ReadAllLines(path).ToList();
                foreach (string edit in config.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    string key = edit.Split('=')[0].Trim();
                    // FindIndex gives -1 for a key the default file lacks, and lines[-1] then
                    // throws, so config may only change keys already written. The first line
                    // starting with "key =" is the one replaced, even if another section holds the
                    // same key.
                    int i = lines.FindIndex(l => l.StartsWith(key + " ="));
                    lines[i] = edit.Trim();
                }
                File.WriteAllLines(path, lines);
            }
            Console.SetOut(Output);
            Host = new Host(Dir, language);
            Host.Start();
        }

        /// <summary>
        /// Lines reach the host in order, and only the text they add to Output is returned.
        /// </summary>
        public string Run(params string[] lines)
        {
            int start = Output.GetStringBuilder().Length;
            foreach (string line in lines) Host.Line(line);
            return Output.ToString().Substring(start);
        }

        public void Dispose()
        {
            Host.Quit();
            Console.SetOut(m_console);
            // A delete that fails with an IOException leaves the folder in the temp directory
            // instead of failing the test.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    /// <summary>The static state of the plug-in and the stand-ins as it was before any start, put back before each start.</summary>
    internal static class Statics
    {
        /// <summary>
        /// Each static field's value when it was first read, and for dictionaries and lists a copy
        /// of their entries.
        /// </summary>
        private static readonly List<(FieldInfo field, object value, object[] items)> s_saved = new List<(FieldInfo, object, object[])>();

        static Statics()
        {
            foreach (var asm in new[] { typeof(BangBangPlugin).Assembly, typeof(EngineLoop).Assembly })
                foreach (var type in asm.GetTypes().Where(t => !t.ContainsGenericParameters))
                {
                    // Static constructors run first, so the saved values are the ones their
                    // initializers set.
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                    foreach (var f in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Constants have no storage to set back, so they are skipped.
                        if (f.IsLiteral) continue;
                        object v = f.GetValue(null);
                        object[] items = v is IDictionary d ? EntriesOf(d)
                            : v is IList l ? l.Cast<object>().ToArray() : null;
                        s_saved.Add((f, v, items));
                    }
                }
        }

        private static object[] EntriesOf(IDictionary d)
        {
            var entries = new List<object>();
            for (var e = d.GetEnumerator(); e.MoveNext();) entries.Add(e.Entry);
            return entries.ToArray();
        }

        public static void Restore()
        {
            foreach (var (f, v, items) in s_saved)
            {
                // Readonly fields keep their instance. Dictionaries and lists, readonly or not,
                // are emptied and refilled with the saved entries. Arrays are not refilled, since
                // an array cannot be cleared or added to through IList.
                if (!f.IsInitOnly) f.SetValue(null, v);
                if (v is IDictionary d) { d.Clear(); foreach (DictionaryEntry e in items) d[e.Key] = e.Value; }
                else if (v is IList l && !(v is Array)) { l.Clear(); foreach (object e in items) l.Add(e); }
            }
        }
    }
}
