namespace RoundsLanPhoton;

/// <summary>
/// Member order fixes the values: Idle is 0, the default of an unset field.
/// </summary>
internal enum LanPhase { Idle, Dialling, InRoom }
/// <summary>
/// None is 0, the default of an unset field.
/// </summary>
internal enum LanWatch { None, Restore }
