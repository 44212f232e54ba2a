namespace QuameTro.Core.Contracts;

public sealed record AppActivity(
    string Process,
    string? Title,
    string? Domain,
    int Seconds,
    int ActiveS);
