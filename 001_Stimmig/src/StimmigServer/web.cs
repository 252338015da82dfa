/*
 * Builds the ASP.NET Core application that serves the site, with cookie sign-in and security
 * headers, and a separate branch that answers requests to a player host. Middleware runs in a
 * fixed order: the local marker, the desktop host check, forwarded headers, headers from shielded,
 * the player branch, authentication, and then the endpoint groups and static files. Sign-in writes
 * short claims into the cookie through http_visit.enter, and caller_of reads them back. On each
 * validation the cookie is rejected unless its stamp claim equals the account's current stamp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using System.Security.Claims;
using System.Net.Mail;
using System.Threading.RateLimiting;
using Stimmig;

namespace StimmigServer;

// Hosting of the site: the web application and its pipeline, static files,
// and sign-in by cookie.
static class web
{
    private const string learning_edition = "/lernen";
    /// <summary>
    /// Claim type names kept short inside the cookie. caller_of reads them and http_visit.enter
    /// writes them, so the two must use the same names.
    /// </summary>
    private const string stamp_claim = "pw";
    private const string role_claim = "role";
    private const string id_claim = "uid";
    private const string group_claim = "grp";
    private const string name_claim = "gn";
    private const string asked_claim = "ga";
    /// <summary>
    /// Key in HttpContext.Items. Only its presence matters; the value is never read.
    /// </summary>
    private const string local_item = "stimmig.local";

    // Security headers for every answer; the learning edition and the player
    // may also load media and pictures from blob: and data: addresses.
    private static void shielded(WebApplication made, Func<HttpContext, bool> player)
    {
        made.Use(async (context, next) =>
        {
            var head = context.Response.Headers;
            // StartsWithSegments matches "/lernen" and "/lernen/x" but not "/lernenx".
            var loads_media = context.Request.Path.StartsWithSegments(learning_edition) || player(context);
            head.ContentSecurityPolicy = "default-src 'self'; " + (loads_media ? 
                                   "media-src 'self' blob:; img-src 'self' blob: data:; " : "") +
                                   "base-uri 'self'; object-src 'none'; " +
                                   "frame-ancestors 'none'; form-action 'self'";
            head.XContentTypeOptions = "nosniff";
            head["Referrer-Policy"] = "no-referrer";
            // no-cache lets the browser store the answer but makes it revalidate before every
            // reuse.
            head.CacheControl = "no-cache";
            await next(context);
        });
    }
    
    // Requests to a player host are answered from the learning files only.
    private static void hosting_player(WebApplication made, player_store players, web_files web_root,
            Action<HttpContext>? loaded)
    {
        var files = web_root.learning;
        made.UseWhen(context => players.serves(context.Request.Host), player =>
        {
			player.Use(async (context, next) => 
			{
				// Clearing the endpoint means no mapped route answers in this branch. Only the
				// files below or the final 404 can handle the request.
				context.SetEndpoint(null);
				await next(context);
			});
            // A page load of the player is reported after it was answered.
            if (loaded != null)
                player.Use(async (context, next) =>
                {
                    await next(context);
                    // For example, a GET of "/" that ends in 304 counts as a load. A HEAD request,
                    // or a GET of "/app.js", does not.
                    if (HttpMethods.IsGet(context.Request.Method) &&
                            context.Request.Path.Value is "/" or "/index.html" &&
                            context.Response.StatusCode is 200 or 304)
                        loaded(context);
                });
            // UseDefaultFiles rewrites "/" to the index file, so it must come before
            // UseStaticFiles, which then sends that file.
            player.UseDefaultFiles(new DefaultFilesOptions { FileProvider = files });
            player.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = files, ContentTypeProvider = web_types.known
            });
            // Reaching this line means nothing handled the request.
            player.Run(static context =>
            {
                context.Response.StatusCode = 404;
                return Task.CompletedTask;
            });
        });
    }

    private static void serving(WebApplication made, web_files web_root, content_library pieces,
            string uploads, Func<HttpContext, site_api> serve)
    {
        Directory.CreateDirectory(uploads);
        // Uploads left from an earlier run are cleared before the first request.
        foreach (var orphan in Directory.EnumerateFiles(uploads))
            File.Delete(orphan);

        // Set before clear_leftovers so that anything it notes while clearing reaches the log.
        pieces.noted = (message) => made.Logger.LogWarning("{Noted}", message);
        pieces.clear_leftovers();
        // Site endpoints are mapped after every other group in application. The static files of
        // the whole web root come next.
        site_endpoints.map(made, serve);

        var all_files = web_root.all;
        made.UseDefaultFiles(new DefaultFilesOptions { FileProvider = all_files });
        made.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = all_files, ContentTypeProvider = web_types.known
        });
    }
    
    // Who the signed-in caller is, read from the claims of the cookie.
    private static caller caller_of(ClaimsPrincipal user)
    {
        // ?? binds tighter than ?:, so an identity that is missing or not authenticated gives a
        // null role.
        var role = user.Identity?.IsAuthenticated ?? false ?
                user.FindFirstValue(role_claim) : null;
        // The group claim is read only for members; other roles never carry a group.
        var group = role == "member" ? user.FindFirstValue(group_claim) : null;
        var asked = user.HasClaim((asked_claim), "1");
        // A null or unknown role gives caller.nobody(). Users and admins get an id but no group,
        // and members get a group but no id.
        return role switch
        {
        "user" or "admin" => new caller(
            role, role is "user" or "admin" ? user.FindFirstValue(id_claim) : null,
            null, user.FindFirstValue(name_claim), asked),
        "member" => new caller(role, null, group,
                user.FindFirstValue(name_claim), asked),
            _ => caller.nobody()
        };
    }

    public static WebApplication application(string[] arguments, web_files web_root,
            content_library pieces, accounts people, string data, site_passwords passwords,
            Func<mail_settings, MailMessage, Task>? post = null, string? together = null,
            desktop_entry? desktop = null)
    {
        // together, when given, moves the player, shared takes, votes and appearance data. Uploads
        // and keys always stay under data.
        var shared = together ?? data;
        var uploads = Path.Combine(data, "uploads");
        // Eight attempts per key in each one-minute window. The key is the caller's address passed
        // in by may_try, so a ninth attempt from one address within the same window fails.
        var tries = PartitionedRateLimiter.Create<string, string>(address =>
                RateLimitPartition.GetFixedWindowLimiter(address, _ => new FixedWindowRateLimiterOptions
                {
                    PermitLimit = 8, Window = TimeSpan.FromMinutes(1)
                }));

        var builder = WebApplication.CreateBuilder(arguments);
        // Keys are kept on disk, so cookies issued before a restart can still be decrypted after
        // it.
        builder.Services.AddDataProtection().SetApplicationName("example-app")
                .PersistKeysToFileSystem(Directory.CreateDirectory(Path.Combine(data, "keys")));
        builder.Services.AddAuthentication("Cookies").AddCookie(options =>
        {
            options.Cookie.Name = "chor_session";
            options.Cookie.HttpOnly = true;
            options.Cookie.SameSite = SameSiteMode.Strict;
            // The Secure flag is set only when the request itself came over HTTPS.
            options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
            options.ExpireTimeSpan = TimeSpan.FromDays(30);
            // With sliding expiration, a cookie used within its 30 days gets a new 30-day
            // lifetime.
            options.SlidingExpiration = true;
            // A session holds only while its stamp matches the account's current one.
            options.Events.OnValidatePrincipal = validated =>
            {
                var principal = validated.Principal!;
                var who = caller_of(principal);
                // A user no longer found, a member without a group, or no admin password all give
                // a null stamp, and the session is rejected.
                var stamp = who.role switch
                {
                    "user" => people.find(who.user)?.stamp,
                    "member" => who.group == null ? null : people.group_stamp(who.group),
                    "admin" => passwords.administration?.stamp,
                    _ => null
                };
                // A cookie with no stamp claim compares null with the stamp and is rejected.
                if (stamp == null || principal.FindFirstValue(stamp_claim) != stamp)
                    validated.RejectPrincipal();
                return Task.CompletedTask;
            };
        });
        builder.Services.Configure<ForwardedHeadersOptions>(behind_proxies);

        var made = builder.Build();
        void warn(string message) => made.Logger.LogWarning("{Noted}", message);
        // Without post, mail goes out through mailer.by_smtp.
        var mails = new mailer(people, post ?? mailer.by_smtp,
                message => made.Logger.LogInformation("{Noted}", message));

        // A request is local when it comes from this computer and not through a proxy.
        made.Use(async (context, next) =>
        {
            // This runs before UseForwardedHeaders, so the address is still that of the connection
            // itself. A loopback request carrying X-Forwarded-For or Forwarded is not marked
            // local.
            var address = context.Connection.RemoteIpAddress;
            if (address != null && IPAddress.IsLoopback(address) &&
                    !context.Request.Headers.ContainsKey("X-Forwarded-For") &&
                    !context.Request.Headers.ContainsKey("Forwarded"))
                context.Items[local_item] = true;
            await next(context);
        });
        if (desktop is { } own)
            made.Use(async (context, next) =>
            {
                // In desktop mode, any Host other than the expected one gets 421 and goes no
                // further down the pipeline.
                if (context.Request.Host.Value != own.host)
                {
                    context.Response.StatusCode = 421;
                    return;
                }
                await next(context);
            });
        made.UseForwardedHeaders();

        var players = new player_store(shared) { noted = warn };
        // Tutorials and counts exist only outside desktop mode. Their endpoints are mapped further
        // down only when both exist.
        var videos = desktop != null ? null :
                new tutorial_store(Path.Combine(data, "tutorials")) { noted = warn };
        var counts = desktop == null ? new site_counts(data, null, null, warn) : null;
        var count_limit = counting.limited();
        if (counts != null)
        {
            // Counts are written every 30 seconds and disposed when the application stops.
            counts.keep_writing(TimeSpan.FromSeconds(30));
            made.Lifetime.ApplicationStopped.Register(counts.Dispose);
        }

        shielded(made, context => players.serves(context.Request.Host));
        Action<HttpContext>? loaded = null;
        if (counts != null)
            loaded = context =>
            {
                // A player load is counted only when it looks like a page view and the counting
                // limiter allows it under the key "player".
                if (counting.as_a_page(context.Request) && counting.allowed(count_limit, context, "player"))
                    counts.count("player", null, null);
            };
        hosting_player(made, players, web_root, loaded);
        // Authentication comes after the player branch, so requests to a player host never have
        // their cookie read.
        made.UseAuthentication();

        // A new site object is built for each request from its context. Every http_visit shares
        // the same limiter, tries.
        site_endpoints.map(made, account_api (HttpContext context) =>
                new account_site(people, mails, pieces, passwords, new http_visit(context, tries)));
        var takes = new shared_takes(Path.Combine(shared, "shared"));
        // When a piece is removed, the shared takes forget it as well.
        pieces.removed = takes.forget;
        site_endpoints.map(made, shared_api (HttpContext context) =>
                new shared_site(pieces, takes, people, caller_of(context.User)));
        var polls = new vote_store(Path.Combine(shared, "votes"));
        site_endpoints.map(made, votes_api (HttpContext context) =>
                new vote_site(polls, pieces, people, caller_of(context.User)));
        site_endpoints.map(made, learning_api (HttpContext context) =>
                new learning_site(pieces, takes, polls, uploads, caller_of(context.User)));
        var looks = new appearance_store(shared) { noted = warn };
        site_endpoints.map(made, appearance_api (HttpContext context) =>
                new appearance_site(looks, caller_of(context.User)));
        appearance_files.map(made, looks);
        site_endpoints.map(made, player_api (HttpContext context) =>
                new player_site(players, caller_of(context.User),
                        player_host.named(context.Request.Host), desktop != null));
        if (videos != null && counts != null)
        {
            site_endpoints.map(made, tutorials_api (HttpContext context) =>
                    new tutorial_site(videos, caller_of(context.User)));
            tutorial_files.map(made, videos);
            site_endpoints.map(made, statistics_api (HttpContext context) =>
                    new statistics_site(counts, videos, caller_of(context.User)));
            counting.map(made, counts, videos, count_limit);
        }

        made.MapGet("/api/player/certificate", (string? domain) =>
        {
            // Answers 200 only when domain equals the current player domain, ignoring case. With
            // no domain, or no current player domain, the answer is 404.
            if (domain != null && players.now() is { Length: > 0 } now &&
                    string.Equals(domain, now, StringComparison.OrdinalIgnoreCase))
                return Results.Ok();
            return Results.NotFound();
        });

        var open = desktop?.open;
        if (open != null)
            made.MapGet("/desktop/player", (HttpContext context) =>
            {
                // Opening the player needs three things: a local request, an admin caller, and a
                // non-empty current player domain.
                if (context.Items.ContainsKey(local_item) && caller_of(context.User).role == "admin" &&
                        players.now() is { Length: > 0 } now)
                {
                    open(player_host.address(now));
                    return Results.NoContent();
                }
                return Results.NotFound();
            });

        if (desktop is { } local)
            made.MapGet("/desktop/enter", async (HttpContext context, string token) =>
            {
                // The token must match and the request must be local. There must also be an admin
                // password and a person from local.who(). The caller is then signed in as admin
                // with the administration stamp and a remembered cookie.
                if (token == local.token && context.Items.ContainsKey(local_item) &&
                        passwords.administration is { } administration && local.who() is { } person)
                {
                    await new http_visit(context, tries).enter(
                            new caller("admin", person.id, null, person.name, false),
                            administration.stamp, stay.remembered);
                    return Results.Redirect("/");
                }
                return Results.NotFound();
            });

        made.MapGet("/dev/mail/{id}", (string id, HttpContext context) =>
        {
            // Mail previews are shown only outside desktop mode and to local requests. Their
            // policy blocks every source except inline styles.
            if (desktop == null && context.Items.ContainsKey(local_item) && mails.preview(id) is { } page)
            {
                context.Response.Headers.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'";
                return Results.Content(page, "text/html; charset=utf-8");
            }
            return Results.NotFound();
        });

        // Mail can be used when it is configured or the request is local. The preview path is
        // offered only when mail is not configured and the request is local.
        site_session session_of(visit here) => new site_session(here.who.role != null,
                here.who.role == "admin",
                here.who.role == "user" ? people.describe(here.who.user) : null,
                mails.configured || here.local, !mails.configured && here.local,
                passwords.administration != null,
                here.who.role == "member" ? new session_guest(here.who.name ?? "",
                        people.group_name(here.who.group ?? "") ?? "", here.who.asked) : null);

        serving(made, web_root, pieces, uploads, context =>
        {
            var here = new http_visit(context, tries);
            // The access level passed in comes from the caller: admin, or a user with an id, or
            // neither.
            return new site(pieces, people.access_of(here.who.role == "admin",
                    here.who.role == "user" ? here.who.user : null), session_of(here), uploads);
        });
        return made;
    }
    
    // Proxies in private networks are trusted to report the caller's address.
    private static readonly string[] proxies = ["10.0.0.0/8", "172.16.0.0/12",
            "192.168.0.0/16", "fc00::/7", "fe80::/10"];
    
    private static void behind_proxies(ForwardedHeadersOptions options)
    {
        // Only the caller's address and scheme are taken from proxy headers, and only from proxies
        // inside the listed networks.
        options.ForwardedHeaders = ForwardedHeaders.XForwardedFor |
                ForwardedHeaders.XForwardedProto;
        foreach (var network in proxies)
            options.KnownIPNetworks.Add(System.Net.IPNetwork.Parse(network));
    }
    
    // One browser's request, as seen by the account handling.
    private sealed class http_visit : visit
    {
        /// <summary>
        /// Each http_visit wraps a single request's context; nothing here is kept between requests.
        /// </summary>
        private HttpContext context;
        private PartitionedRateLimiter<string> tries;
    
        public http_visit(HttpContext context, PartitionedRateLimiter<string> tries)
        {
            this.context = context;
            this.tries = tries;
        }
    
        /// <summary>
        /// Read again from context.User on every access, not cached.
        /// </summary>
        public caller who => caller_of(context.User);
    
        public bool local => context.Items.ContainsKey(local_item);
    
        /// <summary>
        /// After UseForwardedHeaders has run, the scheme can be the one reported by a trusted
        /// proxy.
        /// </summary>
        public string site => $"{context.Request.Scheme}://{context.Request.Host}";
    
        // Attempts are limited per remote address.
        public bool may_try()
        {
            // The lease is disposed straight away; only whether a permit was granted matters.
            // Requests without a remote address all share the partition "unknown".
            using var lease = tries.AttemptAcquire(
                    context.Connection.RemoteIpAddress?.ToString() ?? "unknown");
            return lease.IsAcquired;
        }
    
        public async Task enter(caller who, string? stamp, stay lasting)
        {
            var claims = new List<Claim>
            { 
                new (stamp_claim, stamp ??
                        context.User.FindFirstValue(stamp_claim) ?? ""),
                new (role_claim, who.role) 
            };
            if (who.user is { } user) claims.Add(new (id_claim, user));
            if (who.group is { } group) claims.Add(new (group_claim, group));
            if (who.name is { } name) claims.Add(new (name_claim, name));
            if (who.asked) claims.Add(new (asked_claim, "1"));
            // remembered gives a persistent cookie using the 30-day expiry set in application.
            // half_a_day gives a session cookie that ends after 12 hours and is never refreshed.
            // Any other value keeps the properties of the current sign-in.
            var keeping = lasting switch
            {
                stay.remembered => new() { IsPersistent = true },
                stay.half_a_day => new() {
                    IsPersistent = false, ExpiresUtc = DateTimeOffset.UtcNow.
                            AddHours(12), AllowRefresh = false },
                _ => (await context.AuthenticateAsync()).Properties ?? new()
            };
            // Naming an authentication type makes the identity count as authenticated, which
            // caller_of requires before it reads the role.
            await context.SignInAsync(new (new ClaimsIdentity(claims, "Cookies")), keeping);
        }
    
        /// <summary>
        /// Signing out removes the cookie, so the next request is read as caller.nobody().
        /// </summary>
        public Task leave() => context.SignOutAsync();
    }
}
