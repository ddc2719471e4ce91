// Stand-in of RhinoCommon for running the plug-in here: the in-memory tables of a document.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly List<RhinoObject> _objects = new List<RhinoObject>();
        private readonly RhinoDoc _doc;

        internal ObjectTable(RhinoDoc doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// Both flags are ignored in this stub, which returns every selected object; RhinoCommon
        /// leaves out lights and grips unless the flags include them.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips)
        {
            return _objects.Where(x => x.Selected).ToList();
        }

        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            return geometry == null ? Guid.Empty : Append(new RhinoObject(geometry.Duplicate(), attributes?.Duplicate())).Id;
        }

        public Guid AddInstanceObject(int definitionIndex, Transform instanceXform, ObjectAttributes attributes)
        {
            var definition = _doc.InstanceDefinitions[definitionIndex];
            return definition == null ? Guid.Empty : Append(new InstanceObject(definition, instanceXform, attributes?.Duplicate())).Id;
        }

        public bool Delete(Guid objectId, bool quiet)
        {
            return _objects.RemoveAll(x => x.Id == objectId) > 0;
        }

        public RhinoObject FindId(Guid id)
        {
            return _objects.FirstOrDefault(x => x.Id == id);
        }

        public bool ModifyAttributes(RhinoObject rhinoObject, ObjectAttributes newAttributes, bool quiet)
        {
            var found = FindId(rhinoObject?.Id ?? Guid.Empty);
            if (found == null || newAttributes == null)
            {
                return false;
            }

            found.Attributes = newAttributes.Duplicate();
            return true;
        }

        internal RhinoObject Append(RhinoObject rhinoObject)
        {
            _objects.Add(rhinoObject);
            return rhinoObject;
        }

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LayerTable : IEnumerable<Layer>
    {
        private readonly List<Layer> _layers = new List<Layer>();

        public Layer this[int index] => _layers.ElementAtOrDefault(index);

        /// <summary>
        /// Names are not checked for duplicates here, while RhinoCommon's LayerTable.Add returns -1
        /// when a layer of that name already exists under the same parent.
        /// </summary>
        public int Add(Layer layer)
        {
            if (string.IsNullOrWhiteSpace(layer?.Name))
            {
                return -1;
            }

            _layers.Add(new Layer { Name = layer.Name, ParentLayerId = layer.ParentLayerId, Color = layer.Color, Table = this, Index = _layers.Count });
            return _layers.Count - 1;
        }

        public int Add(string layerName, Color layerColor)
        {
            return Add(new Layer { Name = layerName, Color = layerColor });
        }

        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            var layer = this[layerIndex];
            if (layer == null || string.IsNullOrWhiteSpace(newSettings?.Name))
            {
                return false;
            }

            layer.Name = newSettings.Name;
            layer.ParentLayerId = newSettings.ParentLayerId;
            layer.Color = newSettings.Color;
            return true;
        }

        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            return _layers.FirstOrDefault(x => string.Equals(x.FullPath, layerPath, StringComparison.OrdinalIgnoreCase))?.Index ?? notFoundReturnValue;
        }

        public Layer FindName(string layerName)
        {
            return _layers.FirstOrDefault(x => string.Equals(x.Name, layerName, StringComparison.OrdinalIgnoreCase));
        }

        public Layer FindId(Guid layerId)
        {
            return _layers.FirstOrDefault(x => x.Id == layerId);
        }

        public IEnumerator<Layer> GetEnumerator() => _layers.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        private readonly List<InstanceDefinition> _definitions = new List<InstanceDefinition>();

        public InstanceDefinition this[int index] => _definitions.ElementAtOrDefault(index);

        public bool ModifyGeometry(int definitionIndex, IEnumerable<GeometryBase> newGeometry, IEnumerable<ObjectAttributes> newAttributes)
        {
            var definition = this[definitionIndex];
            var attributes = newAttributes?.ToList();
            var objects = newGeometry?.Select((x, i) => new RhinoObject(x.Duplicate(), attributes?.ElementAtOrDefault(i)?.Duplicate())).ToList();
            if (definition == null || objects == null || objects.Count != attributes?.Count)
            {
                return false;
            }

            definition.Objects = objects;
            return true;
        }

        public bool Modify(int definitionIndex, string newName, string newDescription, bool quiet)
        {
            var definition = this[definitionIndex];
            if (definition == null || string.IsNullOrWhiteSpace(newName) || (Find(newName) ?? definition) != definition)
            {
                return false;
            }

            definition.Name = newName;
            definition.Description = newDescription ?? string.Empty;
            return true;
        }

        internal InstanceDefinition Find(string name)
        {
            return _definitions.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal void Append(string name, string description, List<RhinoObject> objects)
        {
            _definitions.Add(new InstanceDefinition { Index = _definitions.Count, Name = name, Description = description, Objects = objects });
        }

        public IEnumerator<InstanceDefinition> GetEnumerator() => _definitions.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NamedViewTable
    {
        internal List<ViewInfo> Views { get; } = new List<ViewInfo>();

        public int Count => Views.Count;

        public ViewInfo this[int index] => Views.ElementAtOrDefault(index);

        public bool Rename(int index, string newName)
        {
            if (this[index] == null || string.IsNullOrWhiteSpace(newName))
            {
                return false;
            }

            Views[index].Name = newName;
            return true;
        }
    }

    public class StringTable
    {
        internal NameValueCollection Entries { get; } = new NameValueCollection();

        public int DocumentUserTextCount => Entries.Count;

        public string GetKey(int index) => Entries.GetKey(index);

        public string GetValue(int index) => Entries.Get(index);

        public void SetString(string key, string value)
        {
            if (value == null)
            {
                Entries.Remove(key);
            }
            else
            {
                Entries[key] = value;
            }
        }
    }

    public class ViewTable
    {
        // Nothing is drawn here; the host lists the document again instead.
        public static event Action Redrawn;

        public void Redraw()
        {
            Redrawn?.Invoke();
        }
    }
}
