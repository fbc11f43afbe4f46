// A plain stand-in for the Unity engine: vector drawing for generateVisualContent. There is no display, so the
// painter accepts every call and draws nothing.
namespace UnityEngine.UIElements
{
    public enum LineCap { Butt, Round }
    public enum LineJoin { Miter, Bevel, Round }
    public enum FillRule { NonZero, OddEven }
    public enum ArcDirection { Clockwise, CounterClockwise }

    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element)
        {
            visualElement = element;
        }

        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; } = new Painter2D();
    }

    public class Painter2D
    {
        public Color fillColor { get; set; }
        public Color strokeColor { get; set; }
        public float lineWidth { get; set; }
        public LineJoin lineJoin { get; set; }
        public LineCap lineCap { get; set; }

        /// <summary>
        /// Each call is a no-op; in Unity, Fill and Stroke draw the built path.
        /// </summary>
        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void Fill(FillRule fillRule = FillRule.NonZero) { }
        public void Stroke() { }
    }
}
