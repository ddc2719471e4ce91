/*
 * Carries one piece of drawing text through translation, together with its object identity,
 * geometry, attributes and the results that TranslationService writes back.
 */
using System;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoTranslatePlugin.Models
{
    public sealed class TranslationItem
    {
        public Guid ObjectId { get; set; }
        public Guid DefinitionObjectId { get; set; }
        public string ObjectType { get; set; } = string.Empty;
        public string SourceText { get; set; } = string.Empty;
        public string FinalText { get; set; } = string.Empty;
        public string MachineTranslation { get; set; } = string.Empty;
        /// <summary>
        /// Label of the step that produced MachineTranslation, such as "Own dictionary" or "Argos
        /// translated"; it stays empty until a step sets it.
        /// </summary>
        public string DictionaryHit { get; set; } = string.Empty;
        public string ContextKey { get; set; } = string.Empty;
        public string ContextSection { get; set; } = string.Empty;
        public int InstanceDefinitionIndex { get; set; } = -1;
        public GeometryBase? Geometry { get; set; }
        public ObjectAttributes? Attributes { get; set; }
    }
}
