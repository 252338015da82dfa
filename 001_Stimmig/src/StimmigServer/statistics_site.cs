/*
 * Gives the site's counts, along with the store's tutorial videos, only to a caller whose role is
 * "admin"; both checks run before any count is read.
 */
using Stimmig;

namespace StimmigServer
{
    /// <summary>The statistics page: what is counted, for whoever is in charge, and nobody else.</summary>
    internal sealed class statistics_site : statistics_api
    {
        private readonly site_counts counts;
        private readonly tutorial_store videos;
        private readonly caller asking;

        public statistics_site(site_counts counts, tutorial_store videos, caller asking)
        {
            this.counts = counts;
            this.videos = videos;
            this.asking = asking;
        }

        public Task<site_statistics> statistics()
        {
            // A null role gets 401 with a request to sign in first, and any role other than
            // "admin" gets 403.
            if (asking.role == null) throw new request_failed(401, "Bitte zuerst anmelden.");
            if (asking.role != "admin") throw new request_failed(403, "Das kann nur die Verwaltung.");
            return Task.FromResult(counts.statistics(videos.all()));
        }
    }
}
