/// <summary>
/// Declares the Team enum with two sides, Blue and Purple.
/// </summary>
public enum Team { Blue, Purple }
