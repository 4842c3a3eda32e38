namespace AutoTask.Core;

/// <summary>The recording a session works on: the Normal one or the Param one.</summary>
public enum AppTarget
{
    Normal,
    Param,
}
