/// <summary>
/// Five upgrade tracks; the upgrade menu binds one button to each.
/// </summary>
public enum UpgradeTrack
{
    Hp = 0,
    Flame = 1,
    Ice = 2,
    Defense = 3,
    Chaos = 4,
}
