// Callers write both `using VallaNex.Easing; EasingType.X` and `using VallaNex; Easing.EasingType.X`;
// a using directive does not import nested namespaces, so this alias makes the second form resolve too.
global using Easing = VallaNex.Easing;

namespace VallaNex.Easing
{
    /// <summary>Curve shapes for the action handler's timed tweens.</summary>
    public enum EasingType
    {
        LINEAR,
        EASE_OUT,
        SINE_OUT,
        SINE_IN_OUT
    }
}
