/// <summary>
/// Explicit-valued enums for a resolved spell's kind and a resolution's outcome status.
/// </summary>
public enum ResolvedSpellKind
{
    Generic = 0,
    Divine = 1,
}

public enum SpellResolutionStatus
{
    Success = 0,
    EmptyCombination = 1,
    CombinationTooLong = 2,
    ForbiddenCombination = 3,
    DivineSpellLocked = 4,
}
