namespace AutoTask.Core;

/// <summary>The kind of input action a recorded event plays back as.</summary>
public enum InputActionKind
{
    None,
    KeyDown,
    KeyUp,
    MouseMove,
    MouseLeftDown,
    MouseLeftUp,
    MouseRightDown,
    MouseRightUp,
}
