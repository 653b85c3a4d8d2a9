using MunShot.Capture;
using UnityEngine;
using UnityEngine.UIElements;

namespace MunShot.UI;

/// <summary>
/// Guides over the framing area — where things sit to make the shot read
/// (third lines or the golden ratio), the centre of the frame, or the shape
/// the photo's cut to — & the shape's edges, with the scene outside it dimmed.
/// A shape's frame fits the area the way the render does; the grid is drawn
/// to that frame. Nothing's drawn until asked for.
/// </summary>
public sealed class FrameGuides
{
    private readonly VisualElement _element;
    private FrameGrid _grid;
    private FrameShape _shape;

    private const float LineWidth = 1f;

    /// <summary>
    /// A guide line's edge (its dark under, wider than the line) so a bright scene
    /// doesn't eat the white.
    /// </summary>
    private const float LineEdgeWidth = 3f;

    /// <summary>The centre mark's arms, as a share of the shorter side.</summary>
    private const float CentreArm = 0.03f;

    /// <summary>
    /// The golden ratio's lines: each this share in from an edge of the frame.
    /// </summary>
    private const float GoldenSection = 0.381966f;

    /// <param name="element">The area to draw over — one the same size & place as the frame.</param>
    public FrameGuides(VisualElement element)
    {
        _element = element ?? throw new System.ArgumentNullException(nameof(element));
        // Clicks pass through the overlay to whatever is beneath it.
        _element.pickingMode = PickingMode.Ignore;
        _element.generateVisualContent += Draw;
    }

    /// <summary>None by default — repainted when changed.</summary>
    public FrameGrid Grid
    {
        get => _grid;
        set
        {
            // An unchanged value skips the repaint.
            if (_grid == value)
            {
                return;
            }

            _grid = value;
            _element.MarkDirtyRepaint();
        }
    }

    /// <summary>Which shape's frame is drawn — edges & grid fit it; repainted when changed.</summary>
    public FrameShape Shape
    {
        get => _shape;
        set
        {
            if (_shape == value)
            {
                return;
            }

            _shape = value;
            _element.MarkDirtyRepaint();
        }
    }

    /// <summary>Faint white.</summary>
    private static readonly Color LineColor = new Color(1f, 1f, 1f, 0.6f);

    /// <summary>Dark & translucent, under each line.</summary>
    private static readonly Color LineEdgeColor = new Color(0f, 0f, 0f, 0.35f);

    /// <summary>The dimming outside the shape's frame.</summary>
    private static readonly Color ShadeColor = new Color(0f, 0f, 0f, 0.6f);

    private void Draw(MeshGenerationContext context)
    {
        if (_grid == FrameGrid.None && _shape == FrameShape.Full)
        {
            return;
        }

        var screen = _element.contentRect;

        // Nothing is drawn while the area has no size, such as before layout.
        if (screen.width <= 0 || screen.height <= 0)
        {
            return;
        }

        // The frame is fitted relative to the area, then offset by the area's origin.
        var fitted = PhotoFrame.Fit(screen.width, screen.height, _shape);
        var frame = new Rect(screen.x + fitted.x, screen.y + fitted.y, fitted.width, fitted.height);
        var painter = context.painter2D;

        // a shape chosen: dim the scene outside it, edges traced
        if (_shape != FrameShape.Full)
        {
            // Shading goes before the outline and grid, so those lines are drawn over the dimming.
            Shade(painter, screen, frame);
            Outline(painter, frame);
        }

        switch (_grid)
        {
            case FrameGrid.Thirds:
                // For a frame 900 wide, the lines sit at 300 and 600.
                GridLines(painter, frame, 1f / 3f);
                break;

            case FrameGrid.GoldenRatio:
                // This is 1 − 1/φ. For a frame 1000 wide, the lines sit near 382 and 618.
                GridLines(painter, frame, GoldenSection);
                break;

            case FrameGrid.Centre:
                // For example, a 1920×1080 frame gets arms of 1080 × 0.03 = 32.4.
                var arm = Mathf.Min(frame.width, frame.height) * CentreArm;
                var cx = frame.center.x;
                var cy = frame.center.y;
                Lines(painter,
                    (new Vector2(cx - arm, cy), new Vector2(cx + arm, cy)),
                    (new Vector2(cx, cy - arm), new Vector2(cx, cy + arm)));
                break;
        }
    }

    /// <summary>Two lines each way through <paramref name="frame"/>, <paramref name="share"/> in.</summary>
    private static void GridLines(Painter2D painter, Rect frame, float share)
    {
        // Each line is the same share in from its own edge, so the grid is symmetric.
        var left = frame.xMin + frame.width * share;
        var right = frame.xMax - frame.width * share;
        var top = frame.yMin + frame.height * share;
        var bottom = frame.yMax - frame.height * share;

        Lines(painter,
            (new Vector2(left, frame.yMin), new Vector2(left, frame.yMax)),
            (new Vector2(right, frame.yMin), new Vector2(right, frame.yMax)),
            (new Vector2(frame.xMin, top), new Vector2(frame.xMax, top)),
            (new Vector2(frame.xMin, bottom), new Vector2(frame.xMax, bottom)));
    }

    /// <summary>
    /// The four strips between the screen & <paramref name="frame"/>, dimmed —
    /// where the photo isn't.
    /// </summary>
    private static void Shade(Painter2D painter, Rect screen, Rect frame)
    {
        painter.fillColor = ShadeColor;
        // The top and bottom strips span the full width. The side strips only span the frame's
        // height, so no corner is filled twice and darkened more.
        FillRect(painter, Rect.MinMaxRect(screen.xMin, screen.yMin, screen.xMax, frame.yMin));
        FillRect(painter, Rect.MinMaxRect(screen.xMin, frame.yMax, screen.xMax, screen.yMax));
        FillRect(painter, Rect.MinMaxRect(screen.xMin, frame.yMin, frame.xMin, frame.yMax));
        FillRect(painter, Rect.MinMaxRect(frame.xMax, frame.yMin, screen.xMax, frame.yMax));
    }

    private static void FillRect(Painter2D painter, Rect rect)
    {
        // An empty strip, where the frame touches the screen's edge, is skipped.
        if (rect.width <= 0 || rect.height <= 0)
        {
            return;
        }

        painter.BeginPath();
        painter.MoveTo(new Vector2(rect.xMin, rect.yMin));
        painter.LineTo(new Vector2(rect.xMax, rect.yMin));
        painter.LineTo(new Vector2(rect.xMax, rect.yMax));
        painter.LineTo(new Vector2(rect.xMin, rect.yMax));
        painter.ClosePath();
        painter.Fill();
    }

    /// <summary>The frame's four edges.</summary>
    private static void Outline(Painter2D painter, Rect frame)
    {
        var topLeft = new Vector2(frame.xMin, frame.yMin);
        var topRight = new Vector2(frame.xMax, frame.yMin);
        var bottomRight = new Vector2(frame.xMax, frame.yMax);
        var bottomLeft = new Vector2(frame.xMin, frame.yMax);

        Lines(painter,
            (topLeft, topRight), (topRight, bottomRight),
            (bottomRight, bottomLeft), (bottomLeft, topLeft));
    }

    /// <summary>
    /// Some <paramref name="lines"/>, over their <see cref="LineEdgeColor"/> edges then
    /// their <see cref="LineColor"/> lines.
    /// </summary>
    private static void Lines(Painter2D painter, params (Vector2 a, Vector2 b)[] lines)
    {
        // the edges first, every one of them — all under the lines, the width-3
        // edge of one never the line of the next over a corner
        Stroke(painter, lines, LineEdgeColor, LineEdgeWidth);
        Stroke(painter, lines, LineColor, LineWidth);
    }

    private static void Stroke(Painter2D painter, (Vector2 a, Vector2 b)[] lines, Color color, float width)
    {
        painter.strokeColor = color;
        painter.lineWidth = width;
        painter.lineCap = LineCap.Butt; // none sticking out past a corner

        painter.BeginPath();

        // All segments go in one path, so each colour is a single Stroke.
        foreach (var (a, b) in lines)
        {
            painter.MoveTo(a);
            painter.LineTo(b);
        }

        painter.Stroke();
    }
}
