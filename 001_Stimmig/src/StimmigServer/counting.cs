using System.Threading.RateLimiting;
using Stimmig;

namespace StimmigServer
{
    /// <summary>Counts the download and the visiting of the site, without keeping any cookie or telling any address to the count.</summary>
    internal static class counting
    {
        /// <summary>All the counts of one kind under one address cannot be more than this in a minute: far above any real use.</summary>
        public const int per_minute = 60;

        /// <summary>The most a count asks to have sent, ever. None sends more.</summary>
        public const int most_body = 64;

        /// <summary>The former names of the downloads, which now only answer that they are gone.</summary>
        public static readonly string[] former_downloads = ["Stimmig-Windows.zip", "Stimmig-Mac.zip"];

        /// <summary>What the former download addresses answer: a fixed text.</summary>
        public const string gone =
            "Diese Datei gibt es nicht mehr. Stimmig für Windows heisst jetzt Stimmig.exe, für den Mac Stimmig.dmg: auf dieser Seite unter «Herunterladen».";

        /// <summary>Makes sure no address can make the count say more than it means to, within a minute.</summary>
        public static PartitionedRateLimiter<string> limited() =>
            PartitionedRateLimiter.Create<string, string>(address => RateLimitPartition.GetFixedWindowLimiter(address,
                _ => new FixedWindowRateLimiterOptions
                {
                    PermitLimit = per_minute,
                    Window = TimeSpan.FromMinutes(1),
                }));

        /// <summary>Whether the address's count in the current minute still allows this kind more.</summary>
        public static bool allowed(PartitionedRateLimiter<string> limit, HttpContext context, string kind)
        {
            // Requests with no known address all share one "unknown" allowance.
            var address = context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
            // The kind is part of the key, so each kind gets its own 60 a minute per address. The
            // address is used only here and is never counted.
            using var attempt = limit.AttemptAcquire(address + " " + kind);
            return attempt.IsAcquired;
        }

        /// <summary>Whether this request wants the file from its beginning: the way every client here starts a download.</summary>
        public static bool from_the_start(HttpRequest request)
        {
            var range = request.Headers.Range.ToString();
            // "bytes=0-" or "bytes=0-1023" count as a start. "bytes=500-", a download being
            // resumed, does not, so it is not counted twice.
            return range.Length == 0 || System.Text.RegularExpressions.Regex.IsMatch(range, @"^\s*bytes\s*=\s*0\s*-");
        }

        /// <summary>Whether a page is opening the link, and not the page's own code fetching it along with everything else the page uses.</summary>
        public static bool as_a_page(HttpRequest request)
        {
            var destination = request.Headers["Sec-Fetch-Dest"].ToString();
            // A request without the header is taken as a page opening the link.
            return destination.Length == 0 || destination == "document";
        }

        /// <summary>Which system a download address is for, or null for any other address.</summary>
        public static string? download_of(PathString path) => path.Value switch
        {
            "/downloads/Stimmig.exe" => "windows",
            "/downloads/Stimmig.dmg" => "mac",
            _ => null,
        };

        /// <summary>Adds the visiting and the downloading counts and the old download addresses, which say so in a fixed text.</summary>
        public static void map(WebApplication app, site_counts counts, tutorial_store videos,
            PartitionedRateLimiter<string> limit)
        {
            app.Use(async (context, next) =>
            {
                if (HttpMethods.IsGet(context.Request.Method)
                    && download_of(context.Request.Path) is { } download
                    && from_the_start(context.Request))
                {
                    // The file is answered first, so its status is known before anything is
                    // counted.
                    await next(context);
                    // Counted once the file has been answered: 200, or 206 for a range from the start.
                    if (context.Response.StatusCode is 200 or 206 && allowed(limit, context, download))
                        counts.count(download);
                }
                else
                    await next(context);
            });

            // The two old addresses of the downloads, so that what is out there still finds something.
            foreach (var former in former_downloads)
                app.Map("/downloads/" + former, (HttpContext context) =>
                {
                    // Keeps caches from holding on to the 410 answer.
                    context.Response.Headers.CacheControl = "no-store";
                    return Results.Text(gone, "text/plain; charset=utf-8", statusCode: 410);
                });

            app.MapPost("/api/stats/hit", Task<IResult> (HttpContext context) => counting_endpoint(context, limit, "hits", () => counts.count("hits")));

            // Whether started or finished, behind the tutorial player.
            app.MapPost("/api/stats/video/{id}/{happened}", async (string id, string happened, HttpContext context) =>
            {
                // An unknown id or happening is answered 404 before the body is read or the limit
                // is touched.
                if (happened is not ("started" or "finished") || videos.find(id) is not { } video)
                    return Results.NotFound();
                return await counting_endpoint(context, limit, "video",
                    () => counts.count(happened == "started" ? counter_names.started(id) : counter_names.finished(id),
                        id, video.title));
            });
        }

        /// <summary>Whether the request's body holds no more than most_body bytes.</summary>
        public static async Task<bool> small(HttpRequest request)
        {
            // One byte more than allowed, so reading as far as that byte proves the body too long.
            var buffer = new byte[most_body + 1];
            int read = 0;
            while (read <= most_body)
            {
                int heard = await request.Body.ReadAsync(buffer.AsMemory(read));
                if (heard == 0) return true;
                read += heard;
            }
            return false;
        }

        private static async Task<IResult> counting_endpoint(HttpContext context, PartitionedRateLimiter<string> limit,
            string kind, Action counted)
        {
            // A body longer than any count needs is declined, whatever length it claims.
            if (context.Request.ContentLength > most_body || !await small(context.Request))
                return Results.StatusCode(413);
            // Over the limit the answer is still 204, so the caller cannot tell whether it
            // counted.
            if (allowed(limit, context, kind)) counted();
            return Results.NoContent();
        }
    }
}
