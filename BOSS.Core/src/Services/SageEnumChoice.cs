namespace BOSS.Core.Services;

/// <summary>One value of an enumerated parameter: the label shown, and the token sent to Sage.</summary>
public sealed record SageEnumChoice(string Label, string Token)
{
    public override string ToString() => Label;
}
