/*
 * Records one service probe's result: latency, passed-versus-total count, error and optional
 * samples.
 */
namespace VellaRen.Core;

public sealed record ProbeOutcome(
    string ServiceId, bool Success, double LatencyMs, int Passed, int Total, string? Error,
    double[]? Samples = null);
