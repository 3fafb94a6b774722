/*
 * Keeps one marker value published: Sync checks at most every 6000 units of now, rewrites the read
 * value when it differs from the wanted one (marker, or Withdrawn when marker is null), and
 * returns a Result only when it changes for the same value.
 */
namespace TeamModVersions;

internal sealed class RouteMarkerPublication {
    internal const string Withdrawn = "-";
    internal enum Result { None, Visible, Missing }
    private long nextCheck;
    private string? requested;
    private Result observed;

    internal bool HasPendingOrVisibleData => requested != null;
    internal Result Sync(long now, string? marker, Func<string> read, Action<string> write) {
        if ((marker == null && requested == null) || now < nextCheck) return Result.None;
        nextCheck = now + 6000L;
        string value = marker ?? Withdrawn;
        string observedMarker = read();
        bool same = value == requested;
        Result previous = same ? observed : Result.None;
        if (observedMarker == value || (marker == null && observedMarker == string.Empty)) {
            requested = marker;
            observed = marker == null ? Result.None : Result.Visible;
        } else {
            requested = value;
            // A first mismatch only rewrites and reports nothing; Missing follows if the same
            // value is still absent at the next check, or at once when read gives null.
            observed = same || observedMarker == null ? Result.Missing : Result.None;
            if (observedMarker != null) write(value);
        }
        return observed == previous ? Result.None : observed;
    }
    internal void Reset() { nextCheck = 0; requested = null; observed = Result.None; }
}
