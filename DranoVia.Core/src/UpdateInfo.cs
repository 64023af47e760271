namespace DranoVia.Core;

/// <summary>A release newer than the running version, with where to get it.</summary>
public sealed record UpdateInfo(Version Version, string Url, string Notes);
