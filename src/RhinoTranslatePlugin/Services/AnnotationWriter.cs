/*
 * Writes translated text back into a Rhino document. Apply first handles items that are not block
 * text and carry geometry and attributes, replacing or copying their text, dimension or leader
 * objects. It then passes each other ObjectType to its own helper and sums the counts each one
 * returns. When DuplicateOnNewLayer is set, a source-language and a target-language layer under a
 * shared "Text_Annotations" parent are found or created first. Originals are then moved to the
 * source-language layer and translated copies are added on the target-language layer; otherwise
 * objects are replaced or changed in place. Views are redrawn once at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoTranslatePlugin.Models;

namespace RhinoTranslatePlugin.Services
{
    public static class AnnotationWriter
    {
        public static int Apply(
            RhinoDoc doc,
            IEnumerable<TranslationItem> items,
            PluginSettings settings)
        {
            // The list is built once because the items are filtered eight times below, and a lazy
            // source would otherwise be enumerated again for each filter.
            var itemsList = items.ToList();
            // The language layers are only resolved when duplicating. Otherwise both indices stay
            // -1 and are never read.
            var sourceLayerIndex = settings.DuplicateOnNewLayer
                ? EnsureLanguageLayer(doc, settings.SourceLanguage)
                : -1;
            // If the source and target language codes are the same, both lookups return the same
            // layer index.
            var targetLayerIndex = settings.DuplicateOnNewLayer
                ? EnsureLanguageLayer(doc, settings.TargetLanguage)
                : -1;

            var updatedCount = 0;
            // BlockText items are left out here because their geometry lives inside an instance
            // definition and is rebuilt by ApplyBlockText.
            foreach (var item in itemsList.Where(x =>
                         x.ObjectType != "BlockText"
                         && x.Geometry != null
                         && x.Attributes != null))
            {
                // A blank translation leaves the original object exactly as it is and is not
                // counted.
                if (string.IsNullOrWhiteSpace(item.FinalText))
                {
                    continue;
                }

                // Only text, leader and dimension geometry yields a copy. Any other geometry is
                // skipped without touching the document.
                if (!TryCreateTranslatedGeometry(item.Geometry, item.FinalText, out var updated) || updated == null)
                {
                    continue;
                }

                // The attributes are copied so that changing the layer index below does not change
                // the attributes stored on the item.
                var attributes = item.Attributes.Duplicate();
                if (settings.DuplicateOnNewLayer)
                {
                    // The original stays in the document on the source-language layer. Only the
                    // translated copy goes on the target-language layer.
                    MoveOriginalToLayer(doc, item.ObjectId, sourceLayerIndex);
                    attributes.LayerIndex = targetLayerIndex;
                    doc.Objects.Add(updated, attributes);
                }
                else
                {
                    // Replace mode deletes the original and adds the translated copy with the
                    // original's attributes, so it keeps the same layer.
                    doc.Objects.Delete(item.ObjectId, true);
                    doc.Objects.Add(updated, attributes);
                }

                updatedCount++;
            }

            // Each helper returns how many values it actually changed, and these counts are added
            // to the annotation count.
            updatedCount += ApplyBlockText(doc, itemsList.Where(x => x.ObjectType == "BlockText"));
            updatedCount += ApplyBlockAttributeValues(
                doc,
                itemsList.Where(x => x.ObjectType == "BlockAttributeValue"),
                settings,
                sourceLayerIndex,
                targetLayerIndex);
            updatedCount += ApplyDocumentUserText(doc, itemsList.Where(x => x.ObjectType == "DocumentUserText"));
            updatedCount += ApplyLayerNames(doc, itemsList.Where(x => x.ObjectType == "LayerName"));
            updatedCount += ApplyBlockDefinitionNames(doc, itemsList.Where(x => x.ObjectType == "BlockDefinitionName"));
            updatedCount += ApplyNamedViews(doc, itemsList.Where(x => x.ObjectType == "NamedView"));
            updatedCount += ApplyClippingPlaneNames(doc, itemsList.Where(x => x.ObjectType == "ClippingPlaneName"));

            // Redrawing once after all changes avoids a redraw for each modified object.
            doc.Views.Redraw();
            return updatedCount;
        }

        private static int ApplyBlockText(RhinoDoc doc, IEnumerable<TranslationItem> items)
        {
            var updatedCount = 0;
            // Items are grouped by definition so each definition is rebuilt with a single
            // ModifyGeometry call. A negative index means no definition and is skipped.
            foreach (var group in items.GroupBy(x => x.InstanceDefinitionIndex))
            {
                if (group.Key < 0)
                {
                    continue;
                }

                var definition = doc.InstanceDefinitions[group.Key];
                if (definition == null)
                {
                    continue;
                }

                // ModifyGeometry replaces the whole definition, so every object is copied across,
                // translated or not. For example, a definition with three objects and one
                // translated text passes three geometries and counts 1.
                var definitionObjects = definition.GetObjects();
                var geometries = new List<GeometryBase>(definitionObjects.Length);
                var attributes = new List<ObjectAttributes>(definitionObjects.Length);
                foreach (var definitionObject in definitionObjects)
                {
                    // If several items share a DefinitionObjectId, only the first one in the group
                    // is used.
                    var item = group.FirstOrDefault(x => x.DefinitionObjectId == definitionObject.Id);
                    // Inside blocks only TextEntity is translated, even though
                    // TryCreateTranslatedGeometry also handles leaders and dimensions.
                    if (item != null
                        && definitionObject.Geometry is TextEntity
                        && !string.IsNullOrWhiteSpace(item.FinalText)
                        && TryCreateTranslatedGeometry(definitionObject.Geometry, item.FinalText, out var updated)
                        && updated != null)
                    {
                        geometries.Add(updated);
                        attributes.Add(definitionObject.Attributes.Duplicate());
                        updatedCount++;
                        continue;
                    }

                    geometries.Add(definitionObject.Geometry.Duplicate());
                    attributes.Add(definitionObject.Attributes.Duplicate());
                }

                // The definition is rewritten even when no object in the group was translated.
                doc.InstanceDefinitions.ModifyGeometry(group.Key, geometries, attributes);
            }

            return updatedCount;
        }

        private static int ApplyBlockAttributeValues(
            RhinoDoc doc,
            IEnumerable<TranslationItem> items,
            PluginSettings settings,
            int sourceLayerIndex,
            int targetLayerIndex)
        {
            var updatedCount = 0;
            // Grouping by instance id writes all keys for one instance at once, so it is modified
            // or duplicated a single time.
            foreach (var group in items.GroupBy(x => x.ObjectId))
            {
                // Ids that are missing or that are not block instances are skipped.
                if (doc.Objects.FindId(group.Key) is not InstanceObject instanceObject)
                {
                    continue;
                }

                var attributes = instanceObject.Attributes.Duplicate();
                foreach (var item in group)
                {
                    if (string.IsNullOrWhiteSpace(item.ContextKey) || string.IsNullOrWhiteSpace(item.FinalText))
                    {
                        continue;
                    }

                    // ContextKey is the user-string key, and its value is overwritten on the
                    // attribute copy.
                    attributes.SetUserString(item.ContextKey, item.FinalText);
                    updatedCount++;
                }

                // The instance is duplicated or modified even if every item in the group was
                // skipped, but such a group adds nothing to the count.
                if (settings.DuplicateOnNewLayer)
                {
                    MoveOriginalToLayer(doc, instanceObject.Id, sourceLayerIndex);
                    attributes.LayerIndex = targetLayerIndex;
                    // The copy uses the same definition and transform, while the original keeps
                    // its old user strings on the source-language layer.
                    doc.Objects.AddInstanceObject(
                        instanceObject.InstanceDefinition.Index,
                        instanceObject.InstanceXform,
                        attributes);
                }
                else
                {
                    doc.Objects.ModifyAttributes(instanceObject, attributes, true);
                }
            }

            return updatedCount;
        }

        private static int ApplyDocumentUserText(RhinoDoc doc, IEnumerable<TranslationItem> items)
        {
            var updatedCount = 0;
            foreach (var item in items)
            {
                if (string.IsNullOrWhiteSpace(item.ContextKey) || string.IsNullOrWhiteSpace(item.FinalText))
                {
                    continue;
                }

                // The document string under ContextKey is overwritten, or created if it does not
                // exist.
                doc.Strings.SetString(item.ContextKey, item.FinalText);
                updatedCount++;
            }

            return updatedCount;
        }

        private static int ApplyLayerNames(RhinoDoc doc, IEnumerable<TranslationItem> items)
        {
            var updatedCount = 0;
            foreach (var item in items)
            {
                // Here ContextKey must parse as the layer's Guid. Items with any other key are
                // ignored.
                if (string.IsNullOrWhiteSpace(item.ContextKey)
                    || string.IsNullOrWhiteSpace(item.FinalText)
                    || !Guid.TryParse(item.ContextKey, out var layerId))
                {
                    continue;
                }

                var layer = doc.Layers.FindId(layerId);
                if (layer == null || layer.IsDeleted)
                {
                    continue;
                }

                // Ordinal comparison means only exact matches are skipped, so a change that
                // differs only by case is still applied and counted.
                if (string.Equals(layer.Name, item.FinalText, StringComparison.Ordinal))
                {
                    continue;
                }

                layer.Name = item.FinalText;
                // A failed Modify is not counted, although the name on the local layer object has
                // already been changed.
                if (!doc.Layers.Modify(layer, layer.Index, true))
                {
                    continue;
                }

                updatedCount++;
            }

            return updatedCount;
        }

        private static int ApplyBlockDefinitionNames(RhinoDoc doc, IEnumerable<TranslationItem> items)
        {
            var updatedCount = 0;
            foreach (var item in items)
            {
                // Here ContextKey holds the definition index as integer text.
                if (string.IsNullOrWhiteSpace(item.ContextKey)
                    || string.IsNullOrWhiteSpace(item.FinalText)
                    || !int.TryParse(item.ContextKey, out var definitionIndex))
                {
                    continue;
                }

                var definition = doc.InstanceDefinitions[definitionIndex];
                if (definition == null || definition.IsDeleted)
                {
                    continue;
                }

                if (string.Equals(definition.Name, item.FinalText, StringComparison.Ordinal))
                {
                    continue;
                }

                // The existing description is passed back unchanged so that only the name changes.
                if (!doc.InstanceDefinitions.Modify(
                        definitionIndex,
                        item.FinalText,
                        definition.Description,
                        true))
                {
                    continue;
                }

                updatedCount++;
            }

            return updatedCount;
        }

        private static int ApplyNamedViews(RhinoDoc doc, IEnumerable<TranslationItem> items)
        {
            var updatedCount = 0;
            foreach (var item in items)
            {
                // The index is bounds-checked against NamedViews.Count before indexing, so stale
                // indices are ignored.
                if (string.IsNullOrWhiteSpace(item.ContextKey)
                    || string.IsNullOrWhiteSpace(item.FinalText)
                    || !int.TryParse(item.ContextKey, out var index)
                    || index < 0
                    || index >= doc.NamedViews.Count)
                {
                    continue;
                }

                var currentName = doc.NamedViews[index]?.Name;
                // Views whose current name is empty or already equal to the translation are not
                // renamed.
                if (string.IsNullOrWhiteSpace(currentName) || string.Equals(currentName, item.FinalText, StringComparison.Ordinal))
                {
                    continue;
                }

                if (!doc.NamedViews.Rename(index, item.FinalText))
                {
                    continue;
                }

                updatedCount++;
            }

            return updatedCount;
        }

        private static int ApplyClippingPlaneNames(RhinoDoc doc, IEnumerable<TranslationItem> items)
        {
            var updatedCount = 0;
            foreach (var item in items)
            {
                // Items are found by object id, and Guid.Empty marks an item with no object.
                if (item.ObjectId == Guid.Empty || string.IsNullOrWhiteSpace(item.FinalText))
                {
                    continue;
                }

                // The type test accepts any RhinoObject, so the name of whatever object has this
                // id is changed.
                if (doc.Objects.FindId(item.ObjectId) is not RhinoObject rhinoObject)
                {
                    continue;
                }

                var attributes = rhinoObject.Attributes.Duplicate();
                // An unchanged name adds nothing to the count and causes no document change.
                if (!string.Equals(attributes.Name, item.FinalText, StringComparison.Ordinal))
                {
                    attributes.Name = item.FinalText;
                    if (!doc.Objects.ModifyAttributes(rhinoObject, attributes, true))
                    {
                        continue;
                    }

                    updatedCount++;
                }
            }

            return updatedCount;
        }

        /// <summary>
        /// Each case works on a duplicate, so the geometry passed in, whether it came from the
        /// document or an item, is never changed.
        /// </summary>
        private static bool TryCreateTranslatedGeometry(GeometryBase geometry, string translatedText, out GeometryBase updated)
        {
            switch (geometry)
            {
                case TextEntity text:
                {
                    var clone = (TextEntity)text.Duplicate();
                    clone.PlainText = translatedText;
                    updated = clone;
                    return true;
                }
                case Leader leader:
                {
                    var clone = (Leader)leader.Duplicate();
                    clone.PlainText = translatedText;
                    updated = clone;
                    return true;
                }
                case Dimension dimension:
                {
                    var clone = (Dimension)dimension.Duplicate();
                    clone.PlainText = translatedText;
                    updated = clone;
                    return true;
                }
                // Unsupported geometry returns false with updated set to null, and callers skip
                // it.
                default:
                {
                    updated = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the index of the child layer for the language code under "Text_Annotations". For
        /// a code "DE" and display name X, it looks up the path "Text_Annotations::de - X", reusing
        /// that layer if present and otherwise adding it.
        /// </summary>
        private static int EnsureLanguageLayer(RhinoDoc doc, string languageCode)
        {
            var parentLayerIndex = EnsureParentTextAnnotationsLayer(doc);
            var parentLayer = doc.Layers[parentLayerIndex];
            var displayName = LanguageCatalog.GetDisplayName(languageCode);
            var layerName = $"{languageCode.ToLowerInvariant()} - {displayName}";
            var fullPath = $"{parentLayer.FullPath}::{layerName}";
            // The second argument is the value returned when the path is not found, so -1 here
            // means the layer is missing.
            var existingIndex = doc.Layers.FindByFullPath(fullPath, -1);
            if (existingIndex >= 0)
            {
                return existingIndex;
            }

            // A new language layer is made a child of the parent through ParentLayerId, and Add
            // returns its index.
            var layer = new Layer
            {
                Name = layerName,
                ParentLayerId = parentLayer.Id,
                Color = Color.DarkOrange
            };

            return doc.Layers.Add(layer);
        }

        private static int EnsureParentTextAnnotationsLayer(RhinoDoc doc)
        {
            // The parent layer is looked up by name alone. FindName returns null when the layer is
            // missing, which maps to -1.
            var existingIndex = doc.Layers.FindName("Text_Annotations")?.Index ?? -1;
            if (existingIndex >= 0)
            {
                return existingIndex;
            }

            // The parent layer is added as a top-level layer.
            return doc.Layers.Add("Text_Annotations", Color.SteelBlue);
        }

        /// <summary>
        /// Only the layer index of the object is changed. An id that is not found is ignored, and
        /// the result of ModifyAttributes is not checked.
        /// </summary>
        private static void MoveOriginalToLayer(RhinoDoc doc, Guid objectId, int layerIndex)
        {
            var rhinoObject = doc.Objects.FindId(objectId);
            if (rhinoObject == null)
            {
                return;
            }

            var attributes = rhinoObject.Attributes.Duplicate();
            attributes.LayerIndex = layerIndex;
            doc.Objects.ModifyAttributes(rhinoObject, attributes, true);
        }
    }
}
