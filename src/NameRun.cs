/*
 * Plain text runs, each optionally tinted with a byte RGB color.
 */
namespace TeamModVersions;

internal readonly record struct Rgb(byte R, byte G, byte B);

internal readonly record struct NameRun(string Text, Rgb? Color = null);
