using System;
using System.Collections.Generic;
using MunShot.Posing;
using UnityEngine.UIElements;

namespace MunShot.UI;

/// <summary>
/// A kerbal traced in dots, one per <see cref="PoseJoints"/> joint —
/// pressing one tells the app to work with that joint. Layout & styling are in
/// the .uxml & .uss; the per-joint pieces (each button's place, name, tooltip)
/// are in code.
/// </summary>
internal sealed class KerbalFigure : VisualElement
{
    private const float CanvasWidth = 200f;  // the uss's .pose-figure's size, in points
    private const float CanvasHeight = 300f;

    public event Action<PoseJoints.Joint> JointClicked;

    private readonly Dictionary<PoseJoints.Joint, Button> _dots = new Dictionary<PoseJoints.Joint, Button>();

    public KerbalFigure()
    {
        AddToClassList("pose-figure");

        foreach (var joint in PoseJoints.All)
        {
            var dot = new Button(() => JointClicked?.Invoke(joint))
            {
                name = "joint-" + joint.Id
            };

            // Clearing the text and the class list leaves only .pose-dot to style the button.
            dot.text = "";
            dot.ClearClassList();
            dot.AddToClassList("pose-dot");
            // The spot is in canvas points and turned into percent, so dots follow the figure's
            // size. For example, x 50 gives 25%.
            dot.style.left = new StyleLength(Length.Percent(joint.Spot.x / CanvasWidth * 100f));
            dot.style.top = new StyleLength(Length.Percent(joint.Spot.y / CanvasHeight * 100f));

            _dots[joint] = dot;
            Add(dot);
        }

        // Dots start with their tooltips set and none chosen.
        Relocalize();
        Select(null);
    }

    /// <summary>
    /// Shows the <paramref name="selected"/> joint as chosen, or none when null.
    /// </summary>
    public void Select(PoseJoints.Joint selected)
    {
        foreach (var pair in _dots)
        {
            // Only the entry equal to selected is marked. A null selected clears every dot.
            pair.Value.EnableInClassList("pose-dot--chosen", pair.Key == selected);
        }
    }

    /// <summary>
    /// Restates each dot's joint name as its tooltip, in <see cref="Localization"/>'s
    /// current language.
    /// </summary>
    public void Relocalize()
    {
        foreach (var pair in _dots)
        {
            pair.Value.tooltip = Localization.Translate(pair.Key.NameKey);
        }
    }
}
