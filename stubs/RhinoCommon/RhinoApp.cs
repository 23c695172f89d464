// Stand-in for Rhino's API (RhinoCommon), written for this project:
// the application: output, loading a plug-in and running commands from typed lines; the platform it runs on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Rhino
{
    public static class RhinoApp
    {
        private static readonly List<PlugIn> plugIns = new List<PlugIn>();
        private static readonly Dictionary<string, Command> commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
        private static readonly Queue<string> answers = new Queue<string>();

        /// <summary>The stand-in's own version number.</summary>
        public static int ExeVersion => 7;
        /// <summary>
        /// Fixed at 0 here, and ExeVersion at 7, where Rhino reports the version and service
        /// release of the running application.
        /// </summary>
        public static int ExeServiceRelease => 0;

        public static void WriteLine(string message) => Console.Out.WriteLine(message);

        public static void SetCommandPrompt(string prompt) => Console.Out.WriteLine(prompt);

        /// <summary>
        /// Returns at once in this stub; in Rhino it lets pending window messages be processed.
        /// </summary>
        public static void Wait()
        {
        }

        internal static IEnumerable<PlugIn> PlugIns => plugIns;

        internal static string[] CommandNames => commands.Keys.OrderBy(name => name).ToArray();

        /// <summary>
        /// Loads a plug-in as Rhino does: makes the assembly's PlugIn subclass and one of each of its
        /// commands, then calls OnLoad.
        /// Returns the plug-in, or null when there is none or OnLoad failed.
        /// </summary>
        public static PlugIn LoadPlugIn(Assembly assembly)
        {
            var types = assembly.GetTypes().Where(t => !t.IsAbstract).ToList();
            var plugInType = types.FirstOrDefault(t => typeof(PlugIn).IsAssignableFrom(t));
            if (plugInType == null)
            {
                WriteLine($"{assembly.GetName().Name} has no plug-in.");
                return null;
            }
            var plugIn = (PlugIn)Activator.CreateInstance(plugInType);
            var newCommands = types.Where(t => typeof(Command).IsAssignableFrom(t)).Select(t => (Command)Activator.CreateInstance(t)).ToList();

            string errorMessage = null;
            if (plugIn.Load(ref errorMessage) != LoadReturnCode.Success)
            {
                WriteLine($"Unable to load {plugInType.Name}. {errorMessage}");
                return null;
            }
            plugIns.Add(plugIn);
            foreach (var command in newCommands)
            {
                commands[command.EnglishName] = command;
            }
            return plugIn;
        }

        /// <summary>
        /// Runs a typed line as Rhino's command line does. The first word names a command (EnglishName;
        /// a leading "-" runs it Scripted, "_" is ignored), run on the ActiveDoc. The next words (a space
        /// is Enter) and then lines of Console.In answer its prompts; end of input cancels.
        /// A command's exception is printed. Returns true when the command returned Result.Success.
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            if (echo)
                WriteLine("Command: " + script);
            answers.Clear();
            foreach (var word in (script ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                answers.Enqueue(word);
            }
            return answers.Count > 0 && RunCommand(answers.Dequeue());
        }

        private static bool RunCommand(string typedName)
        {
            var mode = RunMode.Interactive;
            var name = typedName.TrimStart('_');
            if (name.StartsWith("-"))
            {
                mode = RunMode.Scripted;
                name = name.Substring(1).TrimStart('_');
            }
            if (!commands.TryGetValue(name, out var command))
            {
                WriteLine("Unknown command: " + typedName);
                return false;
            }
            try
            {
                return command.Run(RhinoDoc.ActiveDoc, mode) == Result.Success;
            }
            catch (Exception e)
            {
                WriteLine($"Command {command.EnglishName} failed: {e}");
                return false;
            }
        }

        /// <summary>Prints a prompt and returns the answer: the next word of the script, else a line of Console.In (null at its end).</summary>
        internal static string Ask(string prompt)
        {
            Console.Out.WriteLine(prompt);
            return answers.Count > 0 ? answers.Dequeue() : Console.In.ReadLine();
        }
    }
}

namespace Rhino.Runtime
{
    public static class HostUtils
    {
        public static bool RunningOnWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;
    }
}
