/*
 * Defines the command message sent to a broker and the reply it returns.
 */
namespace VellaRen.Core;

using System.Collections.Generic;

/// <summary>
/// Optional fields default to null or zero, so a bare command needs only its name.
/// </summary>
public sealed record BrokerRequest(
    string Command,
    string[]? Services = null,
    string? ProfileId = null,
    int SocksPort = 0,
    Dictionary<string, string[]>? ProcessPaths = null,
    string? ServerHost = null);

public sealed record BrokerResponse(bool Success, string Message, bool Running = false);
