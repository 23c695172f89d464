// Stand-in for Rhino's API (RhinoCommon), written for this project:
// prompts, answered by typed text (see RhinoApp.RunScript), and the layer dialog.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Commands;
using Rhino.Geometry;

namespace Rhino.Input
{
    public enum GetResult
    {
        Cancel = 1,
        Nothing = 2,
        Option = 3,
        Point = 8,
        String = 13,
    }

    public static class RhinoGet
    {
        /// <summary>
        /// Asks for one of two words: offPrompt sets false, onPrompt true (Success). An empty answer keeps
        /// the value (Nothing) where acceptNothing, else cancels; end of input cancels.
        /// </summary>
        public static Result GetBool(string prompt, bool acceptNothing, string offPrompt, string onPrompt, ref bool boolValue)
        {
            while (true)
            {
                var answer = RhinoApp.Ask($"{prompt} <{(boolValue ? onPrompt : offPrompt)}> ( {offPrompt}  {onPrompt} )")?.Trim();
                if (answer == null)
                {
                    return Result.Cancel;
                }
                if (answer.Length == 0)
                {
                    return acceptNothing ? Result.Nothing : Result.Cancel;
                }
                var word = answer.TrimStart('_');
                if (word.Equals(offPrompt, StringComparison.OrdinalIgnoreCase) || word.Equals(onPrompt, StringComparison.OrdinalIgnoreCase))
                {
                    boolValue = word.Equals(onPrompt, StringComparison.OrdinalIgnoreCase);
                    return Result.Success;
                }
                RhinoApp.WriteLine("Unknown option: " + answer);
            }
        }
    }
}

namespace Rhino.Input.Custom
{
    public abstract class GetBaseClass
    {
        private protected string prompt = "";
        private protected bool acceptNothing;

        public void SetCommandPrompt(string prompt)
        {
            this.prompt = prompt;
        }

        public void AcceptNothing(bool enable)
        {
            acceptNothing = enable;
        }
    }

    /// <summary>Asks for a point typed as x,y,z (or x,y).</summary>
    public class GetPoint : GetBaseClass
    {
        private Point3d point;

        /// <summary>Point for x,y,z; an empty answer is Nothing where AcceptNothing, else Cancel; end of input Cancel.</summary>
        public GetResult Get()
        {
            while (true)
            {
                var answer = RhinoApp.Ask(prompt)?.Trim();
                if (answer == null)
                {
                    return GetResult.Cancel;
                }
                if (answer.Length == 0)
                {
                    return acceptNothing ? GetResult.Nothing : GetResult.Cancel;
                }
                var parts = answer.Split(',');
                var numbers = new double[3];
                if ((parts.Length == 2 || parts.Length == 3)
                    && parts.Select((p, i) => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i])).All(ok => ok))
                {
                    point = new Point3d(numbers[0], numbers[1], numbers[2]);
                    return GetResult.Point;
                }
                RhinoApp.WriteLine("Unknown point: " + answer + " (type x,y,z)");
            }
        }

        public Point3d Point() => point;
    }

    /// <summary>Asks for a line of text.</summary>
    public class GetString : GetBaseClass
    {
        private string result;

        /// <summary>String; an empty answer is Nothing where AcceptNothing, else String; end of input Cancel.</summary>
        public GetResult Get()
        {
            var answer = RhinoApp.Ask(prompt);
            if (answer == null)
            {
                return GetResult.Cancel;
            }
            result = answer;
            return answer.Length == 0 && acceptNothing ? GetResult.Nothing : GetResult.String;
        }

        public string StringResult() => result;
    }

    /// <summary>Asks to change options: typing an option's name toggles it.</summary>
    public class GetOption : GetBaseClass
    {
        private readonly List<(string Name, OptionToggle Toggle)> options = new List<(string, OptionToggle)>();

        /// <summary>Adds a toggle option; returns its index (from 1).</summary>
        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue)
        {
            options.Add((englishName, toggleValue));
            return options.Count;
        }

        /// <summary>Option when an option was toggled; an empty answer is Nothing where AcceptNothing, else Cancel; end of input Cancel.</summary>
        public GetResult Get()
        {
            while (true)
            {
                var shown = string.Join("  ", options.Select(o => $"{o.Name}={o.Toggle.CurrentText}"));
                var answer = RhinoApp.Ask($"{prompt} ( {shown} )")?.Trim();
                if (answer == null)
                {
                    return GetResult.Cancel;
                }
                if (answer.Length == 0)
                {
                    return acceptNothing ? GetResult.Nothing : GetResult.Cancel;
                }
                var option = options.FirstOrDefault(o => o.Name.Equals(answer.TrimStart('_'), StringComparison.OrdinalIgnoreCase));
                if (option.Toggle != null)
                {
                    option.Toggle.CurrentValue = !option.Toggle.CurrentValue;
                    return GetResult.Option;
                }
                RhinoApp.WriteLine("Unknown option: " + answer);
            }
        }
    }

    public class OptionToggle
    {
        private readonly string offValue;
        private readonly string onValue;

        public OptionToggle(bool initialValue, string offValue, string onValue)
        {
            CurrentValue = initialValue;
            this.offValue = offValue;
            this.onValue = onValue;
        }

        public bool CurrentValue { get; set; }

        internal string CurrentText => CurrentValue ? onValue : offValue;
    }
}

namespace Rhino.UI
{
    public static class Dialogs
    {
        /// <summary>
        /// The layer dialog, answered by typing the name of a layer of the
        /// ActiveDoc. False for an unknown name or at the end of input.
        /// </summary>
        public static bool ShowSelectLayerDialog(ref int layerIndex, string dialogTitle, bool showNewLayerButton, bool showSetCurrentButton, ref bool initialSetCurrentState)
        {
            var answer = RhinoApp.Ask(dialogTitle)?.Trim();
            if (answer == null)
            {
                return false;
            }
            var layer = RhinoDoc.ActiveDoc?.Layers.FindName(answer);
            if (layer == null)
            {
                RhinoApp.WriteLine("No layer named " + answer);
                return false;
            }
            layerIndex = layer.Index;
            return true;
        }
    }
}
