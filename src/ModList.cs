/*
 * Records for plugin entries and a player's column of them.
 */
namespace TeamModVersions;

using System;

internal sealed record ModEntry(string Id, string Name, string Version);

internal sealed record PlayerColumn(ulong Id, string Name, ModEntry[] Mods);
