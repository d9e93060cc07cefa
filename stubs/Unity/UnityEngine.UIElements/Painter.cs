// Stands in for Unity (UnityEngine.UIElements: MeshGenerationContext and Painter2D; records paths, draws nothing).
using System;
using System.Collections.Generic;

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

    /// <summary>One recorded painter operation: its name, points and the colour/width in force.</summary>
    public struct PainterCommand
    {
        public string op;
        public Vector2[] points;
        public Color color;
        public float width;
    }

    /// <summary>A vector painter that records the paths given to it (the stand-in draws nothing).</summary>
    public class Painter2D : IDisposable
    {
        private readonly List<PainterCommand> recorded = new List<PainterCommand>();

        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.white;
        public float lineWidth { get; set; } = 1f;
        public LineJoin lineJoin { get; set; }
        public LineCap lineCap { get; set; }
        public float miterLimit { get; set; } = 10f;

        /// <summary>Everything drawn so far (stand-in only, for checks).</summary>
        public IReadOnlyList<PainterCommand> commands => recorded;

        private void Record(string op, params Vector2[] points)
        {
            recorded.Add(new PainterCommand { op = op, points = points, color = op == "Fill" ? fillColor : strokeColor, width = lineWidth });
        }

        public void Clear() => recorded.Clear();
        public void BeginPath() => Record("BeginPath");
        public void ClosePath() => Record("ClosePath");
        public void MoveTo(Vector2 pos) => Record("MoveTo", pos);
        public void LineTo(Vector2 pos) => Record("LineTo", pos);
        public void ArcTo(Vector2 p1, Vector2 p2, float radius) => Record("ArcTo", p1, p2, new Vector2(radius, 0f));

        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise)
        {
            Record("Arc", center, new Vector2(radius, 0f), new Vector2(startAngle.ToDegrees(), endAngle.ToDegrees()), new Vector2((int)direction, 0f));
        }

        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) => Record("BezierCurveTo", p1, p2, p3);
        public void QuadraticCurveTo(Vector2 p1, Vector2 p2) => Record("QuadraticCurveTo", p1, p2);
        public void Stroke() => Record("Stroke");
        public void Fill(FillRule fillRule = FillRule.NonZero) => Record("Fill");

        public void Dispose() { }
    }
}
