/*
 * The place half of OutboxSync. Pending place changes go up first, then the learned fingerprints
 * of the directory places that ask for one, then the directory comes down, is sanitized and
 * replaces the local copy. With a matcher, a local automatic place that the new directory merges
 * into a shared one loses its local row. A retryable failure anywhere ends the sync with false and
 * leaves what was not yet done for the next run.
 */
using QuameTro.Core.Contracts;
using QuameTro.Core.Location;

namespace QuameTro.Core.Sync;

public sealed partial class OutboxSync
{
    private async Task<bool> SyncPlacesAsync(IPlaceApi places, CancellationToken ct)
    {
        try
        {
            foreach (var change in store.ReadPlaceChanges())
            {
                await places.PutPlaceAsync(change.Id, change.Metadata, ct).ConfigureAwait(false);
                // A save made while the call was out gives a newer revision, which stays pending.
                store.CompletePlaceChange(change);
            }
            var anchors = store.ReadAnchors();
            foreach (var place in store.ReadPlaceDirectory().Where(place => place.FingerprintWanted == true))
            {
                if (anchors.FirstOrDefault(anchor => anchor.Id == place.Id) is not { } anchor) continue;
                await places.PutPlaceFingerprintAsync(place.Id, new PlaceFingerprintUpload([.. anchor.Fingerprint.Select(ap =>
                    new PlaceFingerprintAp(ap.Bssid, ap.Ssid, ap.Channel, ap.PresenceP, ap.MuRssi, ap.SigmaRssi))]), ct).ConfigureAwait(false);
            }
            PlaceResponse[] directory = [.. (await places.GetPlacesAsync(ct).ConfigureAwait(false)).Select(PlaceDirectory.Sanitize)];
            // Local anchors that ReadKnown no longer returns were merged into a shared site.
            var known = _matcher is null ? null : PlaceDirectory.ReadKnown(anchors, directory, _matcher).Select(anchor => anchor.Id).ToHashSet();
            store.SavePlaceDirectory(directory, known is null ? [] : anchors.Where(anchor => !known.Contains(anchor.Id)).Select(anchor => anchor.Id));
            return true;
        }
        catch (Exception error) when (IsRetryable(error, ct))
        {
            return false;
        }
    }
}
