/*
 * Declares a disposable async contract that exchanges a BrokerRequest for a BrokerResponse, with
 * separate ensure and stop calls.
 */
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace VellaRen.Core;

public interface IBrokerClient : IDisposable
{
    Task EnsureAsync(CancellationToken ct);
    Task<BrokerResponse> SendAsync(BrokerRequest request, CancellationToken ct);
    Task StopAsync(CancellationToken ct);
}
