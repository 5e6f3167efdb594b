namespace Aura.Logic;

/// <summary>The three frequency bands a hit belongs to.</summary>
public enum Band { Bass = 0, Mid = 1, High = 2 }
