using System;
using QuameTro.Core.Contracts;

namespace QuameTro.Core;

/// <summary>
/// Active-place descriptor that the tray renders.
/// </summary>
public sealed record TrayPlace(Guid Id, string Name, PlaceKind Kind);
