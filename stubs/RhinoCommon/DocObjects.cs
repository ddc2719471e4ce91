// Stand-in of RhinoCommon for running the plug-in here: the objects a document holds.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class RhinoObject
    {
        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes ?? new ObjectAttributes();
        }

        public Guid Id { get; } = Guid.NewGuid();

        public GeometryBase Geometry { get; }

        public ObjectAttributes Attributes { get; internal set; }

        internal bool Selected { get; set; }
    }

    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(InstanceDefinition definition, Transform xform, ObjectAttributes attributes)
            : base(new InstanceReferenceGeometry(), attributes)
        {
            InstanceDefinition = definition;
            InstanceXform = xform;
        }

        public InstanceDefinition InstanceDefinition { get; }

        /// <summary>
        /// Transform is an empty struct here, so this holds no placement at all. RhinoCommon's
        /// Transform carries a 4x4 matrix.
        /// </summary>
        public Transform InstanceXform { get; }
    }

    public class ObjectAttributes
    {
        private NameValueCollection _userStrings = new NameValueCollection();

        public int LayerIndex { get; set; }

        public string Name { get; set; } = string.Empty;

        public ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            copy._userStrings = new NameValueCollection(_userStrings);
            return copy;
        }

        public bool SetUserString(string key, string value)
        {
            if (value == null)
            {
                _userStrings.Remove(key);
            }
            else
            {
                _userStrings[key] = value;
            }

            return true;
        }

        public NameValueCollection GetUserStrings()
        {
            return new NameValueCollection(_userStrings);
        }
    }

    public class Layer
    {
        internal Tables.LayerTable Table { get; set; }

        public string Name { get; set; } = string.Empty;

        public int Index { get; internal set; } = -1;

        public Guid Id { get; } = Guid.NewGuid();

        public bool IsDeleted { get; internal set; }

        public Guid ParentLayerId { get; set; }

        public Color Color { get; set; } = Color.Black;

        public string FullPath
        {
            get
            {
                var parent = ParentLayerId == Guid.Empty ? null : Table?.FindId(ParentLayerId);
                return parent == null ? Name : parent.FullPath + "::" + Name;
            }
        }
    }

    public class InstanceDefinition
    {
        internal List<RhinoObject> Objects { get; set; } = new List<RhinoObject>();

        public int Index { get; internal set; }

        public string Name { get; internal set; } = string.Empty;

        public string Description { get; internal set; } = string.Empty;

        public bool IsDeleted { get; internal set; }

        public RhinoObject[] GetObjects()
        {
            return Objects.ToArray();
        }
    }

    public class ViewInfo
    {
        public string Name { get; internal set; } = string.Empty;
    }
}
