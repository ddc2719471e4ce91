// Stand-in of RhinoCommon for running the plug-in here: an in-memory document read from and saved to a JSON drawing.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public class RhinoDoc
    {
        // For the host: an empty document with one default layer.
        public RhinoDoc()
            : this(null)
        {
            Layers.Add("Default", Color.Black);
        }

        private RhinoDoc(string path)
        {
            Path = path;
            Objects = new ObjectTable(this);
        }

        public static RhinoDoc ActiveDoc { get; set; }

        public ObjectTable Objects { get; }

        public LayerTable Layers { get; } = new LayerTable();

        public InstanceDefinitionTable InstanceDefinitions { get; } = new InstanceDefinitionTable();

        public NamedViewTable NamedViews { get; } = new NamedViewTable();

        public StringTable Strings { get; } = new StringTable();

        public ViewTable Views { get; } = new ViewTable();

        // For the host: the drawing file the document was read from or last saved to.
        public string Path { get; private set; }

        // For the host: reads a drawing file.
        public static RhinoDoc Open(string path)
        {
            // Reads a JSON drawing, whereas RhinoCommon documents come from 3dm files. A layer's
            // parent is looked up by full path among the layers already read, so parents must come
            // before their children in the file.
            var root = JsonNode.Parse(File.ReadAllText(path));
            var doc = new RhinoDoc(path);
            foreach (var node in Items(root, "layers"))
            {
                var parent = doc.Layers[doc.Layers.FindByFullPath(Text(node, "parent"), -1)];
                doc.Layers.Add(new Layer { Name = Text(node, "name"), ParentLayerId = parent?.Id ?? Guid.Empty });
            }

            if (doc.Layers[0] == null)
            {
                doc.Layers.Add("Default", Color.Black);
            }

            foreach (var node in Items(root, "blocks"))
            {
                var objects = Items(node, "objects").Select(doc.ReadObject).Where(x => x != null).ToList();
                doc.InstanceDefinitions.Append(Text(node, "name"), Text(node, "description"), objects);
            }

            foreach (var node in Items(root, "objects"))
            {
                var rhinoObject = doc.ReadObject(node);
                if (rhinoObject != null)
                {
                    rhinoObject.Selected = node["selected"]?.GetValue<bool>() == true;
                    doc.Objects.Append(rhinoObject);
                }
            }

            doc.NamedViews.Views.AddRange(Items(root, "views").Select(x => new ViewInfo { Name = x.GetValue<string>() }));
            foreach (var pair in root["userText"] as JsonObject ?? new JsonObject())
            {
                doc.Strings.SetString(pair.Key, pair.Value?.GetValue<string>() ?? string.Empty);
            }

            return doc;
        }

        // For the host: writes the document to a drawing file (its own file when no path is given).
        public void Save(string path = null)
        {
            Path = path ?? Path ?? throw new InvalidOperationException("The document has no file yet: give a path.");
            var options = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            // Writes indented JSON with relaxed escaping, not a 3dm file as Rhino does.
            File.WriteAllText(Path, ToJson().ToJsonString(options) + Environment.NewLine);
        }

        // For the host: a plain text listing of the document's contents.
        public string Describe()
        {
            var text = new StringBuilder("Drawing: " + (Path ?? "(untitled)") + Environment.NewLine);
            foreach (var section in ToJson())
            {
                text.AppendLine(section.Key + ":");
                var pairs = (section.Value as JsonObject)?.Select(x => (JsonNode)$"{x.Key}: {x.Value}").ToArray();
                var layers = section.Key == "layers" ? Layers.Select(x => (JsonNode)$"[{x.Index}] {x.FullPath}").ToArray() : null;
                foreach (var item in section.Value as JsonArray == null || layers != null ? new JsonArray(layers ?? pairs) : (JsonArray)section.Value)
                {
                    text.AppendLine("  " + Line(item));
                    foreach (var inner in Items(item, "objects"))
                    {
                        text.AppendLine("      " + Line(inner));
                    }
                }
            }

            return text.ToString();
        }

        private static string Line(JsonNode node)
        {
            if (!(node is JsonObject item))
            {
                return node?.ToString();
            }

            return string.Join("  ", item.Where(x => x.Key != "objects").Select(x => x.Value is JsonObject pairs
                ? string.Join("  ", pairs.Select(y => $"[{y.Key}: {y.Value}]"))
                : x.Key == "type" ? x.Value.ToString() : x.Key == "text" ? $"\"{x.Value}\"" : $"{x.Key}: {x.Value}"));
        }

        private JsonObject ToJson()
        {
            return new JsonObject
            {
                ["layers"] = Array(Layers, x => Compact(new JsonObject { ["name"] = x.Name, ["parent"] = Layers.FindId(x.ParentLayerId)?.FullPath })),
                ["blocks"] = Array(InstanceDefinitions, x => new JsonObject
                {
                    ["name"] = x.Name,
                    ["description"] = x.Description,
                    ["objects"] = Array(x.Objects, WriteObject)
                }),
                ["objects"] = Array(Objects, WriteObject),
                ["views"] = Array(NamedViews.Views, x => JsonValue.Create(x.Name)),
                ["userText"] = UserText(Strings.Entries)
            };
        }

        private RhinoObject ReadObject(JsonNode node)
        {
            var attributes = new ObjectAttributes { Name = Text(node, "name"), LayerIndex = Math.Max(0, Layers.FindByFullPath(Text(node, "layer"), 0)) };
            foreach (var pair in node["userText"] as JsonObject ?? new JsonObject())
            {
                attributes.SetUserString(pair.Key, pair.Value?.GetValue<string>() ?? string.Empty);
            }

            var kind = Text(node, "type").ToLowerInvariant();
            var plainText = Text(node, "text");
            var definition = InstanceDefinitions.Find(Text(node, "block"));
            var geometry = kind == "text" ? new TextEntity { PlainText = plainText }
                : kind == "leader" ? new Leader { PlainText = plainText }
                : kind == "dimension" ? new Dimension { PlainText = plainText }
                : kind == "clippingplane" ? new ClippingPlaneSurface()
                : (GeometryBase)null;
            if (geometry != null)
            {
                return new RhinoObject(geometry, attributes);
            }

            // Only text, leader, dimension, clipping plane and block instance objects are read.
            // Any other type, or an instance of an unknown block, is dropped. A Rhino document
            // holds any kind of geometry.
            return kind == "instance" && definition != null ? new InstanceObject(definition, default, attributes) : null;
        }

        private JsonNode WriteObject(RhinoObject rhinoObject)
        {
            var attributes = rhinoObject.Attributes;
            var userStrings = attributes.GetUserStrings();
            var geometry = rhinoObject.Geometry;
            return Compact(new JsonObject
            {
                ["type"] = geometry is TextEntity ? "text" : geometry is Leader ? "leader" : geometry is Dimension ? "dimension"
                    : geometry is ClippingPlaneSurface ? "clippingPlane" : rhinoObject is InstanceObject ? "instance" : "other",
                ["text"] = (geometry as TextEntity)?.PlainText ?? (geometry as Leader)?.PlainText ?? (geometry as Dimension)?.PlainText,
                ["block"] = (rhinoObject as InstanceObject)?.InstanceDefinition.Name,
                ["name"] = string.IsNullOrEmpty(attributes.Name) ? null : attributes.Name,
                ["layer"] = Layers[attributes.LayerIndex]?.FullPath,
                ["userText"] = userStrings.Count == 0 ? null : UserText(userStrings),
                ["selected"] = rhinoObject.Selected ? true : (bool?)null
            });
        }

        private static JsonObject Compact(JsonObject item)
        {
            foreach (var key in item.Where(x => x.Value == null).Select(x => x.Key).ToList())
            {
                item.Remove(key);
            }

            return item;
        }

        private static JsonArray Array<T>(IEnumerable<T> items, Func<T, JsonNode> write)
        {
            return new JsonArray(items.Select(write).ToArray());
        }

        private static JsonObject UserText(NameValueCollection pairs)
        {
            var result = new JsonObject();
            foreach (var key in pairs.AllKeys)
            {
                result[key] = pairs[key];
            }

            return result;
        }

        private static IEnumerable<JsonNode> Items(JsonNode node, string name)
        {
            return (node as JsonObject)?[name] as JsonArray ?? new JsonArray();
        }

        private static string Text(JsonNode node, string name)
        {
            return node?[name]?.GetValue<string>() ?? string.Empty;
        }
    }
}
