// Stand-in of RhinoCommon for running the plug-in here: geometry carries only what annotation text needs.
namespace Rhino.Geometry
{
    public abstract class GeometryBase
    {
        public virtual GeometryBase Duplicate()
        {
            return (GeometryBase)MemberwiseClone();
        }
    }

    public class TextEntity : GeometryBase
    {
        public string PlainText { get; set; } = string.Empty;
    }

    public class Leader : GeometryBase
    {
        public string PlainText { get; set; } = string.Empty;
    }

    public class Dimension : GeometryBase
    {
        public string PlainText { get; set; } = string.Empty;
    }

    public class ClippingPlaneSurface : GeometryBase
    {
    }

    // Placement of a block instance; the stand-in only carries the identity.
    public struct Transform
    {
    }

    // Geometry of a block instance object (not seen by the plug-in).
    internal sealed class InstanceReferenceGeometry : GeometryBase
    {
    }
}
