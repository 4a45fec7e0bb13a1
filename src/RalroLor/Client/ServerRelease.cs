/*
 * Holds the release record read from the build server: schema, version, manifest path, hash and
 * size.
 */
namespace RalroLor.Client;

sealed record ServerRelease(int Schema, string Version, string Manifest, string ManifestSha256, long ManifestBytes);
