/*
 * Plain data types for a download batch: one file to fetch, and the batch's progress counts.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace MCLauncher.Core;

public class DownloadItem
{
    public string Url { get; init; } = "";
    public string TargetPath { get; init; } = "";
    public string? Sha1 { get; init; }
    public long Size { get; init; }
    public bool SkipIfExists { get; init; }
    public string? FallbackUrl { get; init; }
}

public class DownloadProgress
{
    public int Total { get; init; }
    public int Completed { get; init; }
    public int Failed { get; init; }
    public string CurrentFile { get; init; } = "";
    /// <summary>
    /// Failed items count as finished, so Total 4, Completed 2, Failed 1 gives 75; an empty batch
    /// reports 0.
    /// </summary>
    public double Percent => Total == 0 ? 0 : (Completed + Failed) * 100.0 / Total;
}
