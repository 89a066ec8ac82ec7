namespace ValtaTo.Core.Filters.Audio;

/// <summary>
/// What a <see cref="BleepFilter"/> puts in place of a censored range.
/// </summary>
public enum BleepMode
{
    Beep,
    Mute
}
