namespace VellaRen.Core;

public enum ConnectionState { Idle, Scanning, Connecting, Connected, Recovering, Faulted }
/// <summary>
/// Auto presumably leaves the choice between the two methods to the client.
/// </summary>
public enum ConnectionMethod { Auto, Method1, Method2 }
public enum ResultSort { Quality, Ping, Jitter, Loss, Download, Upload }
