using System.CodeDom.Compiler;
using System.Text.Json.Serialization;

namespace QuameTro.Core.Contracts;

/// <summary>
/// Server-supplied agent configuration pulled from
/// <c>GET /api/v1/devices/me/config</c>. Surface mirrors server migration 017.
/// Bound at boot (and refreshed at the start of each cycle) — see
/// <c>AgentRuntime</c> for how these flow into the gates.
/// </summary>
/// <param name="SchemaVersion">Pulled schema version. Bumped on a breaking shape change so an old agent build that doesn't understand a section can fall back to defaults rather than misinterpret a value.</param>
/// <param name="Stationary">Skip movement evidence + outdoor walking-track inference when the user re-affirmed their place in Settings. Cuts substantial API spend for users who don't move.</param>
/// <param name="Sensors">Per-sensor enable/disable. Disabled sensors short-circuit before the sampler dispatch, so flipping Bluetooth off no longer burns ~9.5 s of uploads on an empty BLE scan.</param>
/// <param name="Ingestion">Ingestion cadence overrides — replaces the 0.3.9 hard-coded 30s batch / 15s local summary / 90s movement evidence. Null on any field = inherit the agent default (no override).</param>
/// <param name="LlmMonthlyBudgetUsd">Operator monthly LLM budget. <c>null</c> falls through to the agent's built-in 10 USD default. The arbiter's per-device gate and the <c>llm_batch_worker</c> consult this.</param>
/// <param name="Hash">Deterministic short hash of the canonical config body. Sent up so the server's <c>/config/summary</c> endpoint can show "this device is on config X" without re-serializing.</param>
/// <param name="Commands">Commands waiting for this device; OutboxSync hands them on apart from the config.</param>
/// <param name="CameraEnabled">Webcam presence checks may run. A machine policy can only turn this and the three flags after it off.</param>
/// <param name="LocationEnabled">Location samples and visits may be collected.</param>
/// <param name="CaptureWindowTitles">Activity buckets may carry window titles.</param>
/// <param name="CaptureBrowserDomains">Activity buckets may carry browser domains.</param>
/// <param name="Required">The oldest agent version the server still accepts; an older agent stops tracking and asks for the update.</param>
[GeneratedCode("QuameTro.Contracts", "0.1.0")]
public sealed record AgentConfig(
    int SchemaVersion,
    bool Stationary,
    AgentSensorConfig? Sensors,
    AgentIngestionConfig? Ingestion,
    decimal? LlmMonthlyBudgetUsd,
    string? Hash,
    AgentCommand[]? Commands = null,
    bool CameraEnabled = false,
    bool LocationEnabled = true,
    bool CaptureWindowTitles = false,
    bool CaptureBrowserDomains = false,
    RequiredVersions? Required = null);

/// <summary>Versions in major.minor.build form; null when the server sets no floor.</summary>
public sealed record RequiredVersions(string? Agent);

/// <summary>
/// Per-sensor on/off booleans. Each defaults to <c>true</c> on the server
/// side (added by migration 017) so an upgraded agent that pulls the new
/// shape will enable every sensor the same way 0.3.x did.
/// </summary>
[GeneratedCode("QuameTro.Contracts", "0.1.0")]
public sealed record AgentSensorConfig(
    bool Process = true,
    bool Window = true,
    bool Input = true,
    bool Wifi = true,
    bool Location = true,
    bool Bluetooth = true,
    bool Device = true,
    bool OsAccomplishments = true,
    bool AppLifetime = true,
    bool Placemetadata = true,
    bool NowPlaying = true,
    bool Unknown = true);

/// <summary>
/// Cadence overrides. Each field is independent; <c>null</c> means
/// "inherit the agent default" (which is what an upgraded agent gets until
/// the operator opts in to a non-default rate). The agent always clamps
/// incoming values to its in-code minimums (batch ≥ 5s, local summary ≥
/// 30s, movement evidence ≥ 5s) so a misconfigured row can't pin the
/// agent to a zero-wait busy-loop.
/// </summary>
[GeneratedCode("QuameTro.Contracts", "0.1.0")]
public sealed record AgentIngestionConfig(
    int? BatchSeconds,
    int? LocalSummarySeconds,
    int? MovementEvidenceSeconds);
