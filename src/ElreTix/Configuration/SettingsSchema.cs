using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElreTix.Configuration;

/// <summary>
/// Editor hint: preset values for a setting.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ChoicesAttribute : Attribute
{
    public string[] Values { get; }
    /// <summary>
    /// The values are kept in the order given; the editor hints follow that order.
    /// </summary>
    public ChoicesAttribute(params string[] values) => Values = values;
    /// <summary>True when any other value must be refused outright. Without it the presets are only suggestions.</summary>
    public bool Strict { get; init; }
}

/// <summary>
/// Editor hint: a setting that takes <b>several</b> of the given values rather than one.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class MultiChoiceAttribute : Attribute
{
    public string[] Values { get; }
    public MultiChoiceAttribute(params string[] values) => Values = values;
}

/// <summary>
/// Editor hint: a setting that holds condition codes.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ConditionCodesAttribute : Attribute;

/// <summary>
/// Editor hint: a dictionary of colour values. The editor edits the <b>values</b>, not the keys.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ColorValueAttribute : Attribute
{
    /// <summary>
    /// The dictionary's keys are condition codes.
    /// </summary>
    public bool ConditionCodeKeys { get; init; }

    /// <summary>
    /// Keys fixed in advance that this property must have. Empty means free-form.
    /// </summary>
    public string[] FixedKeys { get; init; }
}

/// <summary>API keys and similar; masked in the editor.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SecretAttribute : Attribute;

/// <summary>A free-form message; the editor shows a multi-line box.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class MultilineAttribute : Attribute;

/// <summary>Suggested bounds for a number; the editor shows them, hard validation stays with the program.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class RangeHintAttribute : Attribute
{
    public double Min { get; }
    public double Max { get; }
    /// <summary>
    /// Suggested bounds only, and nothing here checks that min ≤ max.
    /// </summary>
    public RangeHintAttribute(double min, double max)
    {
        Min = min;
        Max = max;
    }
}
