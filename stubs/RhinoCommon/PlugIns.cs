// Stand-in of RhinoCommon for running the plug-in here: plug-in, command, app and UI entry points.
using System;
using System.Collections.Generic;

namespace Rhino.PlugIns
{
    public enum LoadReturnCode
    {
        Success,
        ErrorShowDialog,
        ErrorNoDialog
    }

    public abstract class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage)
        {
            return LoadReturnCode.Success;
        }

        // For the host: loads the plug-in the way Rhino does, by calling OnLoad.
        public LoadReturnCode Load(ref string errorMessage)
        {
            return OnLoad(ref errorMessage);
        }
    }
}

namespace Rhino.Commands
{
    public enum Result
    {
        Success,
        Cancel,
        Nothing,
        Failure
    }

    public enum RunMode
    {
        Interactive,
        Scripted
    }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        // For the host: runs the command on a document.
        public Result Run(RhinoDoc doc, RunMode mode)
        {
            return RunCommand(doc, mode);
        }
    }
}

namespace Rhino
{
    public static class RhinoApp
    {
        // For the host: every line written, so it can show them in its window.
        public static event Action<string> LineWritten;

        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
            LineWritten?.Invoke(message);
        }
    }
}

namespace Rhino.UI
{
    public static class Panels
    {
        private static readonly List<(Rhino.PlugIns.PlugIn PlugIn, Type PanelType, string Caption)> _registered =
            new List<(Rhino.PlugIns.PlugIn, Type, string)>();

        // For the host: the panels registered so far.
        public static IReadOnlyList<(Rhino.PlugIns.PlugIn PlugIn, Type PanelType, string Caption)> Registered => _registered;

        public static void RegisterPanel(Rhino.PlugIns.PlugIn plugIn, Type panelType, string caption, System.Drawing.Icon icon)
        {
            if (panelType == null)
            {
                throw new ArgumentNullException(nameof(panelType));
            }

            _registered.Add((plugIn, panelType, caption ?? panelType.Name));
        }
    }

    public static class RhinoEtoApp
    {
        public static Eto.Forms.Window MainWindow { get; set; }
    }
}
