/*
 * Keeps a per-source cache of subscription bodies and merges their parsed nodes into one list. The
 * constructor loads each cached body from the store. RefreshSourceAsync decides per source whether
 * to download, checks the new body and stores it with its metadata, then rebuilds that source's
 * snapshot and calls Publish. Publish rebuilds the merged Nodes array from all snapshots, and
 * RefreshAsync runs every source in parallel. A per-source semaphore lets only one refresh run per
 * source, and a shared semaphore allows at most four downloads at a time.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace VellaRen.Core;
public sealed record SubscriptionSource(string Id,string Name,string Url,int RefreshMinutes);
public sealed record SubscriptionStatus(string Id,DateTimeOffset? UpdatedAt,bool Cached,int Count,string? Error);
public sealed record SubscriptionSnapshot(SubscriptionSource Source,Node[] Nodes,SubscriptionStatus Status);
/// <summary>
/// ETag and Modified feed conditional requests; Downloaded marks when a body was last stored and
/// Checked when the source was last contacted, successful or not.
/// </summary>
internal sealed class CacheMetadata{public string? ETag{get;set;}public DateTimeOffset? Modified{get;set;}public DateTimeOffset? Downloaded{get;set;}public DateTimeOffset? Checked{get;set;}}
public sealed class SubscriptionManager:IDisposable
{
  public static readonly SubscriptionSource[]Sources=Enumerable.Range(1,8).Select(i=>new SubscriptionSource("mirror-sub"+i,"Sub"+i,$"https://feeds.example/V2ray-config/main/Sub{i}.txt",15)).ToArray();
  readonly LocalStore store;readonly HttpClient client;
  readonly ConcurrentDictionary<string,SemaphoreSlim>sourceGates=new();
  readonly ConcurrentDictionary<string,SubscriptionSnapshot>snapshots=new();
  readonly SemaphoreSlim downloadGate=new(4);
  readonly object publishGate=new();
  Node[] nodes=[];
  public event Action<SubscriptionStatus>? Status;
  public IReadOnlyList<Node>Nodes=>Volatile.Read(ref nodes);
  /// <summary>
  /// Requests time out after 25 seconds; the default handler bypasses any proxy and decompresses
  /// responses.
  /// </summary>
  public SubscriptionManager(LocalStore store,HttpMessageHandler? handler=null){this.store=store;client=new HttpClient(handler??new SocketsHttpHandler{UseProxy=false,AutomaticDecompression=System.Net.DecompressionMethods.All}){Timeout=TimeSpan.FromSeconds(25)};client.DefaultRequestHeaders.UserAgent.ParseAdd("VellaRen/0.4");
    // Cached bodies are parsed up front so Nodes is filled before any network call; their status
    // reports Cached as true and the saved Downloaded time.
    foreach(var source in Sources){var data=store.ReadSecret("sub-"+source.Id+".bin");if(data!=null){var meta=store.Read("sub-"+source.Id+".json",new CacheMetadata());var nodes=SubscriptionParser.Parse(Encoding.UTF8.GetString(data),source.Name);snapshots[source.Id]=new(source,nodes,new(source.Id,meta.Downloaded,true,nodes.Length,null));}}
    Publish();
  }
  public async Task<SubscriptionSnapshot>RefreshSourceAsync(SubscriptionSource source,bool force,CancellationToken ct)
  {
    var gate=sourceGates.GetOrAdd(source.Id,_=>new SemaphoreSlim(1));
    await gate.WaitAsync(ct);
    try
    {
      var meta=store.Read("sub-"+source.Id+".json",new CacheMetadata());var data=store.ReadSecret("sub-"+source.Id+".bin");
      bool cached=true;string? error=null;
      // Downloads only when forced, when nothing is cached, or when the last check is at least
      // RefreshMinutes old: with 15 minutes and a check 10 minutes ago, the cached body is reused.
      if(force||data==null||meta.Checked==null||DateTimeOffset.UtcNow-meta.Checked>=TimeSpan.FromMinutes(source.RefreshMinutes))
      {
        await downloadGate.WaitAsync(ct);
        try
        {
          using var req=new HttpRequestMessage(HttpMethod.Get,source.Url);
          if(data!=null&&meta.ETag!=null)req.Headers.TryAddWithoutValidation("If-None-Match",meta.ETag);
          if(data!=null&&meta.Modified!=null)req.Headers.IfModifiedSince=meta.Modified;
          // Reading headers first lets the declared length be checked before the body is read.
          using var response=await client.SendAsync(req,HttpCompletionOption.ResponseHeadersRead,ct);
          if(response.StatusCode==System.Net.HttpStatusCode.NotModified&&data!=null)cached=false;
          else
          {
            response.EnsureSuccessStatusCode();
            if(response.Content.Headers.ContentLength>32*1024*1024)throw new IOException("Subscription too large");
            using var stream=await response.Content.ReadAsStreamAsync(ct);using var mem=new MemoryStream();var buffer=new byte[65536];int n;
            // The limit is checked again while streaming, since the length header may be absent;
            // 32 MiB is 33,554,432 bytes.
            while((n=await stream.ReadAsync(buffer,ct))>0){if(mem.Length+n>32*1024*1024)throw new IOException("Subscription too large");await mem.WriteAsync(buffer.AsMemory(0,n),ct);}
            // A body with no supported node is rejected before it can overwrite the cached one.
            var bytes=mem.ToArray();if(!SubscriptionParser.Parse(Encoding.UTF8.GetString(bytes),source.Name).Any(n=>n.Supported))throw new IOException("No supported configurations in response");
            data=bytes;store.WriteSecret("sub-"+source.Id+".bin",data);
            meta.ETag=response.Headers.ETag?.ToString();meta.Modified=response.Content.Headers.LastModified;meta.Downloaded=DateTimeOffset.UtcNow;cached=false;
          }
        }
        catch(OperationCanceledException)when(!ct.IsCancellationRequested){error="Source timed out; using saved connections";}
        catch(Exception ex)when(ex is HttpRequestException or IOException or System.Security.Cryptography.CryptographicException){error="Source unavailable; using saved connections if available";}
        finally{downloadGate.Release();}
        // Checked is stamped even after a failed download, so a failing source is not retried
        // until its refresh interval passes unless forced.
        meta.Checked=DateTimeOffset.UtcNow;store.Write("sub-"+source.Id+".json",meta);
      }
      var nodes=data==null?[]:SubscriptionParser.Parse(Encoding.UTF8.GetString(data),source.Name);
      var status=new SubscriptionStatus(source.Id,meta.Downloaded,cached,nodes.Length,error);var snapshot=new SubscriptionSnapshot(source,nodes,status);
      snapshots[source.Id]=snapshot;Publish();Status?.Invoke(status);return snapshot;
    }
    finally{gate.Release();}
  }
  /// <summary>
  /// Nodes are concatenated in Sources order and duplicates by Id keep the first, so an earlier
  /// source wins; the lock serializes rebuilds and the volatile write lets Nodes readers see a
  /// complete array.
  /// </summary>
  void Publish(){lock(publishGate)Volatile.Write(ref nodes,Sources.SelectMany(s=>snapshots.TryGetValue(s.Id,out var snapshot)?snapshot.Nodes:[]).GroupBy(n=>n.Id).Select(g=>g.First()).ToArray());}
  public async Task<Node[]>RefreshAsync(bool force,CancellationToken ct)
  {
    // Cancellation, or any exception the download catch clauses do not handle, propagates out of
    // the loop.
    await Parallel.ForEachAsync(Sources,new ParallelOptions{MaxDegreeOfParallelism=4,CancellationToken=ct},async(source,token)=>await RefreshSourceAsync(source,force,token));
    return Volatile.Read(ref nodes);
  }
  public void Dispose(){client.Dispose();downloadGate.Dispose();foreach(var gate in sourceGates.Values)gate.Dispose();}
}
