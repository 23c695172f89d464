/*
 * Keeps an older command name working: it prints a deprecation notice, then hands the same
 * document and run mode to the marker command through its static proxy and returns that command's
 * result.
 */
using Rhino;
using Rhino.Commands;

namespace Bridavio.Publish.Rhino3d
{
    public class LegacyQRCommand : Command
    {
        public LegacyQRCommand()
        {
            Instance = this;
        }

        public static LegacyQRCommand Instance { get; private set; }

        public override string EnglishName => "BridavioQR";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine($"{EnglishName} is deprecated and will be removed in a later version. Please use BridavioMarker instead.");
            return QRCommand.RunCommandProxy(doc, mode);
        }
    }
}
