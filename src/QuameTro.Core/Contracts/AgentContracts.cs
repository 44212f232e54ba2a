/*
 * Defines the JSON shapes of device registration and its acknowledgement, which go through the
 * source-generated AgentJsonContext. Properties get snake_case names from the context, and null
 * values are left out on write. The records are positional, so reading fills their primary
 * constructors, and a field missing from the JSON arrives as its default (0, false or null)
 * instead of failing.
 */
namespace QuameTro.Core.Contracts;

/// <summary>
/// The device id and architecture are always present; the host, OS, version and user strings may
/// be left empty or null, and a null one is dropped from the written JSON rather than sent as null.
/// </summary>
public sealed record DeviceRegistration(
    Guid DeviceId,
    string Hostname,
    string OsType,
    string OsVersion,
    DeviceArchitecture Architecture,
    string? AgentVersion,
    string? User,
    string? Manufacturer,
    string? Model);

/// <summary>
/// Its device_id uses the same wire name that EventBatch sends with each batch.
/// </summary>
public sealed record RegistrationResponse(Guid DeviceId, AgentConfig? Config);
