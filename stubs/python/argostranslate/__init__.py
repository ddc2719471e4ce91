# Stand-in of argostranslate (not the real library): only what RhinoTranslatePlugin's
# Scripts/argos_bridge.py calls, for machines without PyPI. No neural model: word lists.
