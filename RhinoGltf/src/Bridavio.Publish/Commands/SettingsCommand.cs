/*
 * Registers a Rhino command, BridavioSettings, that opens the settings file through
 * BridavioSettings.OpenFile. Any exception is written to the command line with its message and the
 * command returns Failure.
 */
using Rhino;
using Rhino.Commands;
using System;

namespace Bridavio.Publish.Rhino3d
{
    public class SettingsCommand : Command
    {
        public SettingsCommand()
        {
            // Each construction overwrites the static Instance, so it refers to the most recently
            // created command object.
            Instance = this;
        }

        public static SettingsCommand Instance { get; private set; }

        public override string EnglishName => "BridavioSettings";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Ensure file
            try
            {
                BridavioSettings.OpenFile();
                return Result.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Unable to open settings file. " + ex.Message);
                return Result.Failure;
            }
        }
    }
}
