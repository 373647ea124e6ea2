namespace VellaRen.Core;

// A single progress tick reported while the scanner runs.

public sealed record ScanProgress(string Stage, int Completed, int Total, double Percent, bool Finished = false);
