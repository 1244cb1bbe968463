namespace Selbevex.Services;

/// <summary>
/// One user setting a service needs — an API key, a desktop partition prefix — for the host to
/// offer as an editable row in Preferences, without the host knowing what the setting is for.
/// </summary>
public sealed class ServiceSettingDescriptor
{
    /// <summary>Key the setting is stored under.</summary>
    public string Key { get; init; } = "";

    /// <summary>Shown as the row's label.</summary>
    public string Label { get; init; } = "";

    /// <summary>
    /// A line of secondary text under the label.
    /// Not the URL — that is <see cref="HelpUrl"/>.
    /// </summary>
    public string Hint { get; init; } = "";

    /// <summary>
    /// Where the user gets the value; rendered as a "Get one" link beside the field.
    /// </summary>
    public string? HelpUrl { get; init; }

    /// <summary>
    /// What the user is asked to do, for settings with no page to link to.
    /// </summary>
    public string? HelpText { get; init; }

    /// <summary>Empty shows an empty field; never null.</summary>
    public string DefaultValue { get; init; } = "";

    /// <summary>
    /// Left unset, Kind is the enum's zero value. Choices is read only for the Choice kind and
    /// otherwise defaults to an empty array. The string properties default to empty rather than
    /// null, while HelpUrl and HelpText stay null unless given.
    /// </summary>
    public ServiceSettingKind Kind { get; init; }

    /// <summary>Choices offered when <see cref="Kind"/> is <see cref="ServiceSettingKind.Choice"/>.</summary>
    public IReadOnlyList<string> Choices { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Relevant to connecting — an empty one will be reported as unconfigured — so Preferences badges
    /// it. Recommended settings, such as a desktop partition prefix, are not.
    /// </summary>
    public bool RequiredToConnect { get; init; }
}
