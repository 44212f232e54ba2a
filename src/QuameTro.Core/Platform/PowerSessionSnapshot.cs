namespace QuameTro.Core.Platform;

/// <param name="LidClosed">Whether the laptop's cover is shut, where the machine
/// exposes it. Absent where it does not - no power management controller answers
/// the question - and the consumer then assumes an open lid, the common case.</param>
public readonly record struct PowerSessionSnapshot(bool Locked, bool Sleeping, bool OnAc, bool? LidClosed = null);
