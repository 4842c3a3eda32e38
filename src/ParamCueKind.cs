namespace AutoTask.Core;

/// <summary>Where a <see cref="ParamCue"/> comes from: a template or a sample PARAM.</summary>
public enum ParamCueKind
{
    Template,
    Sample,
}
