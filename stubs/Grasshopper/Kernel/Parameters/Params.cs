// Stands in for Grasshopper's built-in parameters (Grasshopper.Kernel.Parameters): one persistent parameter per
// goo type the suite uses. The component ids are the stand-in's own.
using System;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Parameters
{
    public class Param_GenericObject : GH_PersistentParam<IGH_Goo>
    {
        public Param_GenericObject() : base(new GH_InstanceDescription("Generic Data", "Data", "Contains a collection of generic data", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new Guid("02537a14-ada1-46c3-b253-39bb82582d2e");
    }

    public class Param_Geometry : GH_PersistentParam<IGH_GeometricGoo>
    {
        public Param_Geometry() : base(new GH_InstanceDescription("Geometry", "Geo", "Contains a collection of generic geometry", "Params", "Geometry")) { }
        public override Guid ComponentGuid => new Guid("b58a7ba7-a2c7-4de4-9910-2c9fa4bcde9a");
    }

    public class Param_Boolean : GH_PersistentParam<GH_Boolean>
    {
        public Param_Boolean() : base(new GH_InstanceDescription("Boolean", "Bool", "Contains a collection of boolean values", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new Guid("7a8754b1-d1ae-4859-98ae-9ede8868fd30");
    }

    public class Param_Integer : GH_PersistentParam<GH_Integer>
    {
        public Param_Integer() : base(new GH_InstanceDescription("Integer", "Int", "Contains a collection of integer numbers", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new Guid("2b08d37e-b559-48de-97ff-77dea01a9f59");
    }

    public class Param_Number : GH_PersistentParam<GH_Number>
    {
        public Param_Number() : base(new GH_InstanceDescription("Number", "Num", "Contains a collection of floating point numbers", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new Guid("dd5fbc5e-fec8-41b5-97ff-5fecb238e820");
    }

    public class Param_String : GH_PersistentParam<GH_String>
    {
        public Param_String() : base(new GH_InstanceDescription("Text", "Txt", "Contains a collection of text fragments", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new Guid("8b97a690-59ed-4ed9-a714-3d35a6394785");
    }

    public class Param_Colour : GH_PersistentParam<GH_Colour>
    {
        public Param_Colour() : base(new GH_InstanceDescription("Colour", "Col", "Contains a collection of RGB colours", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new Guid("b58ffa40-8dc9-4de4-94f8-6f10f8fd3a41");
    }

    public class Param_Point : GH_PersistentParam<GH_Point>
    {
        public Param_Point() : base(new GH_InstanceDescription("Point", "Pt", "Contains a collection of three-dimensional points", "Params", "Geometry")) { }
        public override Guid ComponentGuid => new Guid("1bd093d5-efaa-480c-a414-9538f0b9a5a2");
    }

    public class Param_Vector : GH_PersistentParam<GH_Vector>
    {
        public Param_Vector() : base(new GH_InstanceDescription("Vector", "Vec", "Contains a collection of three-dimensional vectors", "Params", "Geometry")) { }
        public override Guid ComponentGuid => new Guid("865b20d2-6763-428a-b5a8-bdaf41a9a5e6");
    }

    public class Param_Plane : GH_PersistentParam<GH_Plane>
    {
        public Param_Plane() : base(new GH_InstanceDescription("Plane", "Pln", "Contains a collection of three-dimensional axis-systems", "Params", "Geometry")) { }
        public override Guid ComponentGuid => new Guid("a69a5a3f-a1e0-45f4-9364-515f2f020b89");
    }

    public class Param_Rectangle : GH_PersistentParam<GH_Rectangle>
    {
        public Param_Rectangle() : base(new GH_InstanceDescription("Rectangle", "Rec", "Contains a collection of rectangles", "Params", "Geometry")) { }
        public override Guid ComponentGuid => new Guid("ea3c4524-3449-4222-91fd-28f94005687b");
    }

    public class Param_Mesh : GH_PersistentParam<GH_Mesh>
    {
        public Param_Mesh() : base(new GH_InstanceDescription("Mesh", "Mesh", "Contains a collection of polygon meshes", "Params", "Geometry")) { }
        public override Guid ComponentGuid => new Guid("384a550a-683e-46fe-938d-c02c783eeae2");
    }

    public class Param_OGLShader : GH_PersistentParam<GH_Material>
    {
        public Param_OGLShader() : base(new GH_InstanceDescription("Shader", "Shader", "Contains a collection of display materials", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new Guid("92d9c190-608d-4a7e-99cd-9afcaddf1880");
    }
}

namespace Grasshopper.Kernel.Parameters.Hints
{
    // Callers import this namespace; none of its types are used, so it only holds this marker.
    internal static class NamespaceMarker { }
}

namespace Grasshopper.Kernel.Expressions
{
    // Callers import this namespace; none of its types are used, so it only holds this marker.
    internal static class NamespaceMarker { }
}
