using OrchardCore.Localization;

namespace Example;

public class Messages
{
    // Uses its own type as the context: no diagnostic.
    public static readonly LocalizationSource Welcome = LocalizationSource.Create<Messages>("Welcome");

    // OCLOC101: no context.
    public static readonly LocalizationSource Goodbye = LocalizationSource.Create("Goodbye");

    // OCLOC102: another type's context.
    public static readonly LocalizationSource Save = new("Save", typeof(Labels));

    // OCLOC103: the value is not a constant.
    public static LocalizationSource Greeting(string name) => LocalizationSource.Create<Messages>("Hello " + name);

    // Forwards values declared elsewhere, so its sources are not analyzed.
    [SkipLocalizationExtraction]
    public static LocalizationSource Forward(string value) => LocalizationSource.Create<Messages>(value);
}

public class Labels
{
}
