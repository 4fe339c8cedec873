namespace Alnerio.Application.Updates;

/// <summary>
/// Staged-release metadata of an update overview.
/// <para>
/// <see cref="Version"/> is the build version of the staged package and
/// identifies the release. <see cref="ReleaseSequence"/> and <see cref="Kind"/>
/// are informational; <see cref="Kind"/> is an opaque string.
/// </para>
/// <para>
/// <see cref="ArtifactLength"/> is the length of the package data in bytes.
/// </para>
/// <para>
/// <see cref="PublishedAt"/> is the package's creation timestamp, carried verbatim.
/// </para>
/// </summary>
public sealed record StagedReleaseDto(
    string Version,
    long ReleaseSequence,
    string Kind,
    long ArtifactLength,
    DateTimeOffset PublishedAt);
