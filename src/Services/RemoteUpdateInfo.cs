/*
 * Holds the version, update link and release notes of an available update, each defaulting to an
 * empty string.
 */
namespace QuabeZo.Services;

public sealed class RemoteUpdateInfo
{
    public string Version { get; set; } = "";
    public string UpdateUrl { get; set; } = "";
    public string Notes { get; set; } = "";
}
