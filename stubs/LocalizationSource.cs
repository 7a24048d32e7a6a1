// Stand-in for the localization library that the analyzed code references, which can't be had
// here: only the types and members that the analyzer looks up, under the names it looks them up by.
using System;

namespace OrchardCore.Localization;

/// <summary>
/// A localizable value together with the type that serves as its context.
/// </summary>
[SkipLocalizationExtraction]
public sealed class LocalizationSource
{
    public LocalizationSource(string value, Type? type = null)
    {
        Value = value;
        Type = type;
    }

    public string Value { get; }

    public Type? Type { get; }

    public static LocalizationSource Create<T>(string value) => new(value, typeof(T));

    public static LocalizationSource Create(string value, Type? type = null) => new(value, type);
}

/// <summary>
/// Marks code whose localization sources are not extracted or analyzed.
/// </summary>
public class SkipLocalizationExtractionAttribute : Attribute
{
}
