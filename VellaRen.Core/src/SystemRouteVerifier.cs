/*
 * Runs a separate check executable from the base directory for the chosen service ids and returns
 * its JSON results. The results are accepted only when exactly one outcome comes back for each
 * requested service.
 */
using System.Diagnostics;
using System.Text.Json;

namespace VellaRen.Core;
public sealed class SystemRouteVerifier
{
  string _baseDirectory;
  public SystemRouteVerifier(string baseDir){_baseDirectory=baseDir;}
  public async Task<ProbeOutcome[]>RunAsync(string[] services,CancellationToken ct)
  {
    Services.Selected(services);var startInfo=new ProcessStartInfo(Path.Combine(_baseDirectory,"VellaRen.Check.exe")){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
    startInfo.ArgumentList.Add("--services");startInfo.ArgumentList.Add(string.Join(',',services));
    using var process=new Process{StartInfo=startInfo};
    if(!process.Start())throw new InvalidOperationException("Could not verify selected app access");
    using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(30));
    try
    {
      // Both streams are drained at once so a full pipe cannot stall the child; all waits share a
      // 30-second limit linked to the caller's token.
      var output=process.StandardOutput.ReadToEndAsync(timeout.Token);
      var errorOutput=process.StandardError.ReadToEndAsync(timeout.Token);
      await process.WaitForExitAsync(timeout.Token);
      var json=await output;await errorOutput;
      if(json.Length>32768)throw new InvalidOperationException("Invalid access check response");
      var result=JsonSerializer.Deserialize<ProbeOutcome[]>(json,LocalStore.Json)??[];
      // Comparing sorted id lists rejects missing, extra or substituted outcomes.
      if(result.Length!=services.Length||!result.Select(r=>r.ServiceId).Order().SequenceEqual(services.Order()))throw new InvalidOperationException("Could not verify selected app access");
      return result;
    }
    finally
    {
      // On timeout, cancellation or a rejected result, the child and its descendants are killed
      // before returning.
      if(!process.HasExited)
      {
        process.Kill(true);await process.WaitForExitAsync(CancellationToken.None);
      }
    }
  }
}
