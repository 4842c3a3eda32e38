namespace AutoTask.Core;

/// <summary>テンプレートまたはサンプル PARAM の画像から生成した照合用キー。</summary>
public readonly record struct ParamCue(
    ParamCueKind Kind,
    string Sample,
    int Index,
    int Ordinal = 0);
