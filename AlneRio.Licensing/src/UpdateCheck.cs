namespace AlneRio.Licensing;

/// <summary>
/// What a check found. Only <see cref="UpdateStatus.Available"/> carries an update, so every other
/// status can be written without one.
/// </summary>
public sealed record UpdateCheck(UpdateStatus Status, UpdateInfo? Update = null);
