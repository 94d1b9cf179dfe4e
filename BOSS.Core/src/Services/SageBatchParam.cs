namespace BOSS.Core.Services;

/// <summary>
/// One parameter of a <see cref="SageBatchDefinition"/>: its name on the Sage command, how it is
/// edited, and the rules that tie it to the other parameters.
/// </summary>
public sealed class SageBatchParam
{
    /// <summary>Name written on the command, as in <c>Name=value</c>.</summary>
    public required string Name { get; init; }

    public required string Label { get; init; }

    public SageParamKind Kind { get; init; }

    public string? Hint { get; init; }

    /// <summary>Values offered by an <see cref="SageParamKind.Enum"/> parameter.</summary>
    public IReadOnlyList<SageEnumChoice> Choices { get; init; } = [];

    public string? DefaultValue { get; init; }

    public bool Required { get; init; }

    /// <summary>Filter of the file dialog of a <see cref="SageParamKind.FilePath"/> parameter.</summary>
    public string? FileFilter { get; init; }

    /// <summary>Options that must be checked for this one to be available.</summary>
    public IReadOnlyList<string> EnabledBy { get; init; } = [];

    /// <summary>Options that Sage checks and locks when this one is checked.</summary>
    public IReadOnlyList<string> Implies { get; init; } = [];

    public SageCompanyOption RequiresCompanyOption { get; init; }

    public SageLookupSource Lookup { get; init; }

    /// <summary>The sales list becomes the purchase list when the transfer nature is a purchase one.</summary>
    public bool LookupFollowsTransfert { get; init; }

    public int? Min { get; init; }

    public int? Max { get; init; }
}
