// Stand-in for Rhino's API (RhinoCommon), written for this project:
// commands. RhinoApp.LoadPlugIn makes one of each; RhinoApp.RunScript runs them.
using System;

namespace Rhino.Commands
{
    public enum Result
    {
        Success = 0,
        Cancel = 1,
        Nothing = 2,
        Failure = 3,
    }

    public enum RunMode
    {
        Interactive = 0,
        Scripted = 1,
    }

    [Flags]
    public enum Style
    {
        ScriptRunner = 2,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommandStyleAttribute : Attribute
    {
        public CommandStyleAttribute(Style styles)
        {
        }
    }

    public abstract class Command
    {
        /// <summary>The name typed to run the command.</summary>
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);

        /// <summary>The EnglishNames of the commands of the loaded plug-ins, sorted.</summary>
        public static string[] GetCommandNames(bool english, bool loaded) => RhinoApp.CommandNames;
    }
}
