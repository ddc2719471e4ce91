/*
 * Registers the plug-in's singleton, initializes the shared store and adds the translation panel
 * when Rhino loads it. A failed panel registration is logged as a warning and the load still
 * succeeds, while any other load failure is reported back to Rhino.
 */
using System;
using RhinoTranslatePlugin.Panels;
using RhinoTranslatePlugin.Services;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using Eto.Forms;

namespace RhinoTranslatePlugin
{
    [System.Runtime.InteropServices.Guid("7B919A7F-6D09-4D34-8E5E-EC570E41074D")]
    public sealed class RhinoTranslatePlugin : PlugIn
    {
        public static RhinoTranslatePlugin Instance { get; private set; }

        public RhinoTranslatePlugin()
        {
            // Rhino constructs the plug-in, so the static accessor points at whichever instance
            // was created last.
            Instance = this;
        }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            try
            {
                PluginStore.Initialize();

                // Nested so that a panel registration failure leaves the plug-in loaded without
                // its panel.
                try
                {
                    Rhino.UI.Panels.RegisterPanel(this, typeof(Panels.TranslationPanel), "Translation", null);
                }
                catch (Exception panelEx)
                {
                    RhinoApp.WriteLine($"Warning: Failed to register translation panel: {panelEx.Message}");
                }

                return LoadReturnCode.Success;
            }
            catch (Exception ex)
            {
                // Rhino shows this message in a dialog because of the ErrorShowDialog return code.
                errorMessage = ex.Message;
                RhinoApp.WriteLine($"RhinoTranslatePlugin failed to load: {ex}");
                return LoadReturnCode.ErrorShowDialog;
            }
        }
    }
}
