// Stands in for Unity (UnityEngine.UIElements: MeshGenerationContext and Painter2D; takes paths, draws nothing).
namespace UnityEngine.UIElements
{
    public enum LineJoin { Miter = 0, Bevel = 1, Round = 2 }
    public enum LineCap { Butt = 0, Round = 1 }
    public enum ArcDirection { Clockwise = 0, CounterClockwise = 1 }
    public enum FillRule { NonZero = 0, OddEven = 1 }

    /// <summary>What generateVisualContent receives: the element being drawn and its painter.</summary>
    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element)
        {
            visualElement = element;
            painter2D = new Painter2D();
        }

        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; }
    }

    /// <summary>A vector painter that takes the paths given to it and draws nothing.</summary>
    public class Painter2D
    {
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.white;
        public float lineWidth { get; set; } = 1f;
        public LineJoin lineJoin { get; set; }
        public LineCap lineCap { get; set; }

        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) { }
        public void QuadraticCurveTo(Vector2 p1, Vector2 p2) { }
        public void Stroke() { }
        public void Fill(FillRule fillRule = FillRule.NonZero) { }
    }
}
