using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoTranslatePlugin.Models;

namespace RhinoTranslatePlugin.Services;

/// <summary>
/// Gathers translatable strings from a Rhino document as TranslationItem rows. Every row passes the
/// same text filter, so blank, numeric and single-character strings never reach translation.
/// </summary>
public static class AnnotationCollector
{
    /// <summary>
    /// Rows come in a fixed order: text and leaders with each object's block attributes, then
    /// document user text, then structure names when requested.
    /// </summary>
    public static List<TranslationItem> Collect(RhinoDoc doc, bool selectedOnly, bool includeStructureNames = false)
    {
        var items = new List<TranslationItem>();
        var seenBlockText = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        System.Collections.Generic.IEnumerable<RhinoObject> objects = selectedOnly
            ? doc.Objects.GetSelectedObjects(includeLights: false, includeGrips: false)
            : doc.Objects;

        foreach (var rhinoObject in objects)
        {
            // Objects without geometry are skipped entirely, so their block attributes are not
            // read either.
            if (rhinoObject?.Geometry == null)
                continue;

            switch (rhinoObject.Geometry)
            {
                case TextEntity text when !string.IsNullOrWhiteSpace(text.PlainText):
                    // The row holds a duplicate of the geometry. Rows can be edited before
                    // anything is written back without touching the live object.
                    AddIfCollectible(items, CreateItem(rhinoObject, text.PlainText, "Text", text.Duplicate()));
                    break;
                case Leader leader when !string.IsNullOrWhiteSpace(leader.PlainText):
                    AddIfCollectible(items, CreateItem(rhinoObject, leader.PlainText, "Leader", leader.Duplicate()));
                    break;
            }

            // This runs for every object, not only text. Only block instances yield rows here.
            foreach (var item in CollectAttributes(rhinoObject, seenBlockText))
                AddIfCollectible(items, item);
        }

        foreach (var userText in CollectDocumentUserText(doc))
            AddIfCollectible(items, userText);

        if (includeStructureNames)
        {
            foreach (var layerName in CollectLayerNames(doc))
                AddIfCollectible(items, layerName);

            foreach (var blockName in CollectBlockDefinitionNames(doc))
                AddIfCollectible(items, blockName);

            foreach (var namedView in CollectNamedViews(doc))
                AddIfCollectible(items, namedView);

            // Clipping planes follow the selected-only option. Layers, block definitions and named
            // views always cover the whole document.
            foreach (var clippingPlane in CollectClippingPlaneNames(doc, selectedOnly))
                AddIfCollectible(items, clippingPlane);
        }

        return items;
    }

    private static IEnumerable<TranslationItem> CollectLayerNames(RhinoDoc doc)
    {
        foreach (var layer in doc.Layers)
        {
            // Deleted layers can still be in the layer table, so they are skipped explicitly.
            if (layer == null || layer.IsDeleted || string.IsNullOrWhiteSpace(layer.Name))
                continue;

            // Structure names belong to no object, so ObjectId stays empty and ContextKey
            // identifies the owner.
            yield return new TranslationItem
            {
                ObjectId = Guid.Empty,
                ObjectType = "LayerName",
                ContextSection = "Layer",
                ContextKey = layer.Id.ToString("D"),
                SourceText = layer.Name,
                FinalText = layer.Name
            };
        }
    }

    private static IEnumerable<TranslationItem> CollectBlockDefinitionNames(RhinoDoc doc)
    {
        foreach (var definition in doc.InstanceDefinitions)
        {
            if (definition == null || definition.IsDeleted || string.IsNullOrWhiteSpace(definition.Name))
                continue;

            yield return new TranslationItem
            {
                ObjectId = Guid.Empty,
                ObjectType = "BlockDefinitionName",
                ContextSection = "BlockDefinition",
                ContextKey = definition.Index.ToString(),
                SourceText = definition.Name,
                FinalText = definition.Name
            };
        }
    }

    private static IEnumerable<TranslationItem> CollectNamedViews(RhinoDoc doc)
    {
        for (var i = 0; i < doc.NamedViews.Count; i++)
        {
            var name = doc.NamedViews[i]?.Name ?? string.Empty;
            if (string.IsNullOrWhiteSpace(name))
                continue;

            yield return new TranslationItem
            {
                ObjectId = Guid.Empty,
                ObjectType = "NamedView",
                ContextSection = "NamedView",
                ContextKey = i.ToString(),
                SourceText = name,
                FinalText = name
            };
        }
    }

    private static IEnumerable<TranslationItem> CollectClippingPlaneNames(RhinoDoc doc, bool selectedOnly)
    {
        System.Collections.Generic.IEnumerable<RhinoObject> objects = selectedOnly
            ? doc.Objects.GetSelectedObjects(includeLights: false, includeGrips: false)
            : doc.Objects;

        foreach (var rhinoObject in objects)
        {
            // The type test is also false for a null object, so nulls are skipped here too.
            if (rhinoObject?.Geometry is not ClippingPlaneSurface)
                continue;

            var name = rhinoObject.Attributes?.Name ?? string.Empty;
            if (string.IsNullOrWhiteSpace(name))
                continue;

            yield return new TranslationItem
            {
                ObjectId = rhinoObject.Id,
                ObjectType = "ClippingPlaneName",
                ContextSection = "ClippingPlane",
                ContextKey = rhinoObject.Id.ToString("D"),
                SourceText = name,
                FinalText = name
            };
        }
    }

    private static IEnumerable<TranslationItem> CollectAttributes(RhinoObject rhinoObject, ISet<string> seenBlockText)
    {
        if (rhinoObject is not InstanceObject instance)
            yield break;

        foreach (var item in CollectUserStrings(instance.Attributes.GetUserStrings(), instance.Id, "BlockAttributeValue"))
            yield return item;
    }

    private static IEnumerable<TranslationItem> CollectDocumentUserText(RhinoDoc doc)
    {
        // The count is read once before the loop.
        var total = doc.Strings.DocumentUserTextCount;
        for (var index = 0; index < total; index++)
        {
            var key = doc.Strings.GetKey(index);
            var value = doc.Strings.GetValue(index);
            // An entry is skipped when either its key or its value is blank.
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
                continue;

            yield return new TranslationItem
            {
                ObjectId = Guid.Empty,
                ObjectType = "DocumentUserText",
                ContextKey = key,
                SourceText = value,
                FinalText = value,
                ContextSection = "Document"
            };
        }
    }

    private static IEnumerable<TranslationItem> CollectUserStrings(NameValueCollection? userStrings, Guid objectId, string objectType)
    {
        if (userStrings == null)
            yield break;

        // A NameValueCollection can hold a null key. The blank-key check below skips it.
        foreach (string key in userStrings.AllKeys)
        {
            var value = userStrings[key];
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
                continue;

            yield return new TranslationItem
            {
                ObjectId = objectId,
                ObjectType = objectType,
                ContextKey = key,
                SourceText = value,
                FinalText = value,
                ContextSection = objectType
            };
        }
    }

    /// <summary>
    /// FinalText starts equal to the source, so an untranslated row writes back its original text.
    /// Attributes are duplicated together with the geometry.
    /// </summary>
    private static TranslationItem CreateItem(RhinoObject rhinoObject, string source, string objectType, GeometryBase geometry)
    {
        return new TranslationItem
        {
            ObjectId = rhinoObject.Id,
            ObjectType = objectType,
            SourceText = source,
            FinalText = source,
            Geometry = geometry,
            Attributes = rhinoObject.Attributes.Duplicate()
        };
    }

    private static void AddIfCollectible(ICollection<TranslationItem> items, TranslationItem item)
    {
        if (ShouldCollectText(item.SourceText))
            items.Add(item);
    }

    private static bool ShouldCollectText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Purely numeric strings such as "12.5" or "-3" are rejected. Parsing uses the current
        // culture, so which separators count as numeric depends on it.
        if (double.TryParse(text.Trim(), out _))
            return false;

        // Trimming first means " A " is rejected as a single character, just like "A".
        return text.Trim().Length > 1;
    }
}
