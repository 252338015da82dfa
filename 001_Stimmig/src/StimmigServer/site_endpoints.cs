/*
 * Turns HTTP requests into calls on the site's API objects, and turns their results back into HTTP
 * responses. Each map overload takes a factory that obtains one API object per request from its
 * HttpContext, and it registers one route per operation. A handler gets that object and, for
 * uploads, first calls before_body on it. It then reads the body as JSON, raw bytes, text or a
 * file streamed to disk, calls the operation, and answers with JSON, 204 No Content or a file.
 * Every handler turns a request_failed into a JSON error with that exception's status, and turns a
 * FormatException raised while building a request object from JSON into 400.
 */
using TypedArrays;

using Stimmig;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace StimmigServer;

/// <summary>
/// The HTTP endpoints over each site API: one endpoint for every operation.
/// </summary>
[endpoints(typeof(site_api))]
[endpoints(typeof(account_api))]
[endpoints(typeof(shared_api))]
[endpoints(typeof(appearance_api))]
[endpoints(typeof(player_api))]
[endpoints(typeof(votes_api))]
[endpoints(typeof(learning_api))]
[endpoints(typeof(tutorials_api))]
[endpoints(typeof(statistics_api))]
internal static class site_endpoints
{
    /// <summary>
    /// The largest request body JSON endpoints take.
    /// </summary>
    public const int most_said = 1 << 20;

    /// <summary>
    /// Serialises the value with json.write and sends it with the Results.Text default status 200,
    /// under a JSON content type that names UTF-8.
    /// </summary>
    private static IResult answer_json(json_value value)
    {
        return Results.Text(json.write(value), "application/json; charset=utf-8");
    }

    /// <summary>
    /// Picks the response by the runtime type of the stored_file. A packed file is streamed once
    /// and then removed. A disk file is served by path with caching headers and range support.
    /// Anything else is answered as not found.
    /// </summary>
    private static IResult answer_file(stored_file found)
    {
        switch (found)
        {
            // FileOptions.DeleteOnClose removes the file when the stream is closed. The file
            // result closes it after writing the response, so a packed file can be fetched through
            // this one response only. held.name becomes the download file name, and FileShare.Read
            // still lets others read the file while it is being sent.
            case packed_file held:
                return Results.File(
                    new FileStream(
                        held.path, FileMode.Open, FileAccess.Read, FileShare.Read,
                        bufferSize: 81920,
                        FileOptions.DeleteOnClose | FileOptions.Asynchronous),
                    held.type, held.name);
            // The file is looked up once, so the Last-Modified header and the entity tag describe
            // the same state of the file.
            case disk_file kept:
                var stat = new FileInfo(kept.path);

                // The entity tag joins the last write time in ticks and the length, both in
                // hexadecimal. For example, a file of 4096 bytes ends its tag in "-1000", and a
                // change to either value gives a new tag. With enableRangeProcessing the framework
                // answers Range requests with partial content, and conditional requests are
                // checked against lastModified and the tag. The download name is null, so no
                // attachment name is set.
                return Results.File(
                    kept.path, kept.type, null,
                    lastModified: stat.LastWriteTimeUtc,
                    entityTag: new Microsoft.Net.Http.Headers.EntityTagHeaderValue(
                        $"\"{stat.LastWriteTimeUtc.Ticks:x}-{stat.Length:x}\""),
                    enableRangeProcessing: true);
            // A null result also lands here, because type patterns never match null, so an
            // operation that returns null gives 404.
            default:
                return Results.NotFound();
        }
    }

    /// <summary>
    /// Used by operations whose task carries no result.
    /// </summary>
    private static IResult answer_nothing()
    {
        return Results.NoContent();
    }

    /// <summary>
    /// The error body always has an "error" field holding the exception message. The id goes
    /// through json.maybe_text, and current falls back to json.nothing() when it is null; both are
    /// added with given. The status comes from refused.status, so whoever throws picks it, for
    /// example 400 for unreadable JSON, 413 for an oversized body or 415 for a body that is not
    /// JSON.
    /// </summary>
    private static IResult answer_problem(request_failed refused)
    {
        return Results.Text(
            json.write(json.record()
                .set("error", json.text(refused.Message))
                .given("id", json.maybe_text(refused.id))
                .given("current", refused.current ?? json.nothing())),
            "application/json; charset=utf-8", statusCode: refused.status);
    }

    /// <summary>
    /// Reads the whole body through read_bytes, so the same size rules apply, then parses it as
    /// JSON. most defaults to most_said, which is 1 &lt;&lt; 20 = 1,048,576 bytes, and the default
    /// refusal names that figure. A caller that passes a different most should also pass its own
    /// refusal, as the marks endpoint does.
    /// </summary>
    private static async Task<json_value> read_body(
        HttpContext context, int most = site_endpoints.most_said,
        string refusal = "Die Anfrage ist zu gross (höchstens 1 MB).")
    {
        Uint8Array held = await read_bytes(context, most, refusal);

        // An empty body passes whatever its content type, so a request without a body reaches
        // json.parse with empty text. A non-empty body must declare a JSON content type, or it is
        // refused with 415 before any parsing.
        if (held.length > 0 && !context.Request.HasJsonContentType())
        {
            throw new request_failed(415, "Die Anfrage ist kein JSON.");
        }

        // held.buffer.bytes holds exactly the body. read_bytes builds its ArrayBuffer from an
        // array sized to the bytes read, so no trailing zeros reach the parser.
        using var reader = new StreamReader(
            new MemoryStream(held.buffer.bytes)
        );

        // StreamReader decodes as UTF-8 unless a byte order mark names another encoding, and it
        // leaves the mark out of the text.
        return json.parse(reader.ReadToEnd());
    }

    /// <summary>
    /// Reads the body as UTF-8 text for the two notation endpoints, with a fixed limit of 5
    /// &lt;&lt; 20 = 5,242,880 bytes. Unlike read_bytes, it changes neither the server's body size
    /// limit nor checks the declared Content-Length. An oversized body is therefore noticed only
    /// while reading, and the server's own limit still applies on top.
    /// </summary>
    private static async Task<string> read_text(HttpContext context)
    {
        // Handed to the handler as text, so the body has to be kept: it
        // cannot be streamed to disk as it arrives.
        var held = new MemoryStream();
        byte[] buffer = new byte[81920];

        for (int got = await context.Request.Body.ReadAsync(buffer);
             got > 0;
             got = await context.Request.Body.ReadAsync(buffer))
        {
            held.Write(buffer, 0, got);

            // The check comes after each write, so up to one buffer beyond the limit can be held
            // before the refusal. With 81920-byte reads that is at most about 5,242,880 + 81,920
            // bytes.
            if (held.Length > 5 << 20)
            {
                throw new request_failed(413, "Die Noten sind zu gross.");
            }
        }

        // GetBuffer returns the stream's internal array, which is usually longer than the data, so
        // only the first Length bytes are decoded. The cast to int holds because the loop stops
        // just past 5 MB. Bytes that are not valid UTF-8 become replacement characters instead of
        // raising an error.
        return System.Text.Encoding.UTF8.GetString(
            held.GetBuffer(), 0, (int) held.Length
        );
    }

    /// <summary>
    /// Reads the whole body into a Uint8Array. Any body longer than most bytes is refused with 413
    /// and the given message, whether its length is declared up front or found only while reading.
    /// </summary>
    private static async Task<Uint8Array> read_bytes(
        HttpContext context, int most, string refusal)
    {
        IHttpMaxRequestBodySizeFeature? limit = context.Features.Get
            <IHttpMaxRequestBodySizeFeature>();

        // The feature may be missing, and it becomes read-only once reading of the body has begun.
        // In either case the server's own limit stays in force next to most. Setting it to null
        // removes the server limit, which lets endpoints such as the 80 MB file upload go past the
        // server default, so most becomes the only limit.
        if (limit is not null && !limit.IsReadOnly)
        {
            limit.MaxRequestBodySize = null;
        }

        long? length = context.Request.ContentLength;

        // A declared length above most is refused before a single byte is read. Without
        // Content-Length, as with chunked transfer, length is null and the lifted comparison is
        // false, so the limit is checked in the loop below instead.
        if (length > most)
        {
            throw new request_failed(413, refusal);
        }

        // A body with a known length is read in one go into the buffer it
        // is then kept in: no growing list to copy the body through.
        if (length is { } known)
        {
            // The cast cannot overflow, since known has already been shown to be at most most,
            // which is an int. A declared length of zero gives an empty array, so the result has
            // length 0.
            byte[] whole = new byte[(int) known];

            // ReadExactlyAsync keeps reading until the array is full, because a single read may
            // return fewer bytes than asked for.
            await context.Request.Body.ReadExactlyAsync(whole);

            return new Uint8Array(new ArrayBuffer(whole));
        }

        // Transferred without a length: read in pieces, refusing too long
        // and growing the held bytes as needed.
        var held = new MemoryStream();
        byte[] buffer = new byte[81920];

        for (int got = await context.Request.Body.ReadAsync(buffer);
             got > 0;
             got = await context.Request.Body.ReadAsync(buffer))
        {
            held.Write(buffer, 0, got);

            // As in read_text, the check comes after the write, so at most one buffer past most is
            // held before the refusal.
            if (held.Length > most)
            {
                throw new request_failed(413, refusal);
            }
        }

        // ToArray copies into an array of exactly the bytes held, which read_body relies on when
        // it parses buffer.bytes.
        return new Uint8Array(new ArrayBuffer(held.ToArray()));
    }

    /// <summary>
    /// Writes the incoming body into the file at location, refusing a body
    /// longer than most.
    /// </summary>
    private static async Task receive_file(
        HttpContext context, string location, int most, string refusal)
    {
        // Lifts the server limit in the same way as read_bytes. The property pattern also skips a
        // missing feature or one that has become read-only.
        if (context.Features.Get
            <IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } limit)
        {
            limit.MaxRequestBodySize = null;
        }

        // A declared length above most is refused before the file is created, so nothing is left
        // on disk. Without a declared length, the check happens on each read below.
        if (context.Request.ContentLength > most)
        {
            throw new request_failed(413, refusal);
        }

        // FileMode.CreateNew throws IOException when a file already exists at location, instead of
        // overwriting it. FileShare.None keeps anyone else from opening the file while it is being
        // written. The using declaration closes the file when the method ends, including when a
        // refusal is thrown, but the bytes written so far are not deleted here.
        using var written = new FileStream(
            location, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            bufferSize: 81920,
            FileOptions.Asynchronous);

        byte[] buffer = new byte[81920];

        for (int got = await context.Request.Body.ReadAsync(buffer);
             got > 0;
             got = await context.Request.Body.ReadAsync(buffer))
        {
            // This check runs before writing, so the file never grows past most. With most at 300
            // << 20 = 314,572,800, a read that would take the file from 314,500,000 to 314,581,920
            // bytes is refused and not written. written.Length is a long, so the sum cannot
            // overflow even when most is int.MaxValue.
            if (written.Length + got > most)
            {
                throw new request_failed(413, refusal);
            }

            await written.WriteAsync(buffer.AsMemory(0, got));
        }
    }

    /// <summary>
    /// Registers the appearance routes. Like every map overload, it takes the factory for one API
    /// type and calls it once inside each handler, so the API object is obtained per request rather
    /// than once at startup.
    /// </summary>
    public static void map(IEndpointRouteBuilder app,
        Func<HttpContext, appearance_api> serve)
    {
        // Reads nothing from the request. The result of appearance() is turned into JSON with its
        // own to_json.
        app.MapMethods("/api/appearance", new[] { HttpMethods.Get }, async (HttpContext context) =>
        {
            try
            {
                return answer_json((await serve(context).appearance()).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // serve runs before the body is read, so a request_failed it throws is answered without
        // reading the body at all.
        app.MapMethods("/api/admin/appearance", new[] { HttpMethods.Put }, async (HttpContext context) =>
        {
            try
            {
                appearance_api served = serve(context);

                appearance_colours changed;

                // Only FormatException becomes 400 here. The 413 and 415 refusals from read_body
                // are request_failed, so they reach the outer catch with their own status.
                try
                {
                    changed = appearance_colours.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "appearance_colours"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                return answer_json((await served.colour(changed)).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/admin/appearance/image", new[] { HttpMethods.Put }, async (HttpContext context) =>
        {
            try
            {
                // before_body is called on the API object cast to asked_first, so the object that
                // serve returns must implement asked_first. Otherwise the cast throws
                // InvalidCastException, which neither catch handles. The call runs before the
                // picture is read, so a refusal from it comes before the upload is taken in.
                appearance_api served = serve(context);
                ((asked_first) served).before_body("picture");

                // 2 << 20 = 2,097,152 bytes, the 2 MB that the refusal names. The bytes go to
                // picture unparsed, and no content type is checked.
                return answer_json((await served.picture(await read_bytes(context, 2 << 20,
                    "Das Bild ist zu gross (höchstens 2 MB)."))).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/admin/appearance/image", new[] { HttpMethods.Delete }, async (HttpContext context) =>
        {
            try
            {
                // Needs no body. The result of unpicture is sent as JSON.
                return answer_json((await serve(context).unpicture()).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });
    }

    /// <summary>
    /// Registers the learning routes: a package download, and an upload of answers that is streamed
    /// to disk.
    /// </summary>
    public static void map(IEndpointRouteBuilder app,
        Func<HttpContext, learning_api> serve)
    {
        app.MapMethods("/api/admin/learning", new[] { HttpMethods.Get }, async (HttpContext context) =>
        {
            try
            {
                // The folder and piece query values go to learning_package as they are. The
                // stored_file it returns is sent by answer_file, so a packed_file result is
                // removed from disk once the response has been sent.
                return answer_file(await serve(context).learning_package(
                    context.Request.Query["folder"],
                    context.Request.Query["piece"]));
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/admin/answers", new[] { HttpMethods.Post }, async (HttpContext context) =>
        {
            try
            {
                // before_body with "take_answers" runs before any byte of the upload is read.
                learning_api served = serve(context);
                ((asked_first) served).before_body("take_answers");

                // The body is not read here. sent_file carries a callback that writes it into
                // whatever location it is given, up to 300 << 20 = 314,572,800 bytes. The upload
                // therefore reaches disk only if take_answers calls that callback.
                return answer_json((await served.take_answers(new sent_file(null, location =>
                    receive_file(context, location,
                        300 << 20, "Die Datei ist zu gross (höchstens 300 MB).")))).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });
    }

    /// <summary>
    /// Registers the account routes: login and logout, guest access, the waitlist, the caller's own
    /// settings per piece and per tour, and the admin routes for signup, mail, groups and users.
    /// </summary>
    public static void map(IEndpointRouteBuilder app,
        Func<HttpContext, account_api> serve)
    {
        // The posted login_request goes to login, and its result is returned as JSON.
        app.MapMethods("/api/login", new[] { HttpMethods.Post }, async (HttpContext context) =>
        {
            try
            {
                account_api served = serve(context);

                login_request asked;

                try
                {
                    asked = login_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "login_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                return answer_json((await served.login(asked)).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // Takes the same token_request body as /api/login/token, but hands it to login_guest
        // instead of redeem.
        app.MapMethods("/api/login/guest", new[] { HttpMethods.Post }, async (HttpContext context) =>
        {
            try
            {
                account_api served = serve(context);

                token_request asked;

                try
                {
                    asked = token_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "token_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                return answer_json((await served.login_guest(asked)).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // No body is read. Once the logout task completes, the answer is 204.
        app.MapMethods("/api/logout", new[] { HttpMethods.Post }, async (HttpContext context) =>
        {
            try
            {
                await serve(context).logout();

                return answer_nothing();
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // email_request is also the body of /api/admin/mail/test. Here it goes to send_link.
        app.MapMethods("/api/login/email", new[] { HttpMethods.Post }, async (HttpContext context) =>
        {
            try
            {
                account_api served = serve(context);

                email_request asked;

                try
                {
                    asked = email_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "email_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                return answer_json((await served.send_link(asked)).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // The token_request goes to redeem, and its result is returned as JSON.
        app.MapMethods("/api/login/token", new[] { HttpMethods.Post }, async (HttpContext context) =>
        {
            try
            {
                account_api served = serve(context);

                token_request asked;

                try
                {
                    asked = token_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "token_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                return answer_json((await served.redeem(asked)).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // guest_request goes to name_guest. This route, /api/guest, is separate from
        // /api/login/guest above.
        app.MapMethods("/api/guest", new[] { HttpMethods.Post }, async (HttpContext context) =>
        {
            try
            {
                account_api served = serve(context);

                guest_request asked;

                try
                {
                    asked = guest_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "guest_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                return answer_json((await served.name_guest(asked)).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // json.list turns each waitlist entry into JSON with its own to_json.
        app.MapMethods("/api/waitlist", new[] { HttpMethods.Get }, async (HttpContext context) =>
        {
            try
            {
                var waiting = await serve(context).waitlist();

                return answer_json(json.list(waiting, found => found.to_json()));
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // Minimal API binds the {id} route value to the string parameter id by name. The result of
        // approve is returned as JSON.
        app.MapMethods("/api/waitlist/{id}/approve", new[] { HttpMethods.Post }, async (HttpContext context, string id) =>
        {
            try
            {
                return answer_json((await serve(context).approve(id)).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // DELETE on the same waitlist entry declines it. decline returns nothing, so the answer is
        // 204.
        app.MapMethods("/api/waitlist/{id}", new[] { HttpMethods.Delete }, async (HttpContext context, string id) =>
        {
            try
            {
                await serve(context).decline(id);

                return answer_nothing();
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // The profile_request goes to set_profile. Nothing is returned but 204.
        app.MapMethods("/api/me", new[] { HttpMethods.Put }, async (HttpContext context) =>
        {
            try
            {
                account_api served = serve(context);

                profile_request taken;

                try
                {
                    taken = profile_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "profile_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                await served.set_profile(taken);

                return answer_nothing();
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // The {piece} route value and the parsed shown_request both go to show_shared.
        app.MapMethods("/api/me/shared/{piece}", new[] { HttpMethods.Put }, async (HttpContext context, string piece) =>
        {
            try
            {
                account_api served = serve(context);

                shown_request asked;

                try
                {
                    asked = shown_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "shown_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                await served.show_shared(piece, asked);

                return answer_nothing();
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // The {tour} route value names the tour, and tour_request carries the new state for
        // set_tour.
        app.MapMethods("/api/me/tours/{tour}", new[] { HttpMethods.Put }, async (HttpContext context, string tour) =>
        {
            try
            {
                account_api served = serve(context);

                tour_request asked;

                try
                {
                    asked = tour_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "tour_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                await served.set_tour(tour, asked);

                return answer_nothing();
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // The places_request for one piece goes to set_places, answered with 204.
        app.MapMethods("/api/me/places/{piece}", new[] { HttpMethods.Put }, async (HttpContext context, string piece) =>
        {
            try
            {
                account_api served = serve(context);

                places_request asked;

                try
                {
                    asked = places_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "places_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                await served.set_places(piece, asked);

                return answer_nothing();
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // A marks body may be up to 1,500,000 bytes, which is above most_said (1,048,576). That is
        // why this endpoint passes its own refusal instead of the default one that names 1 MB.
        app.MapMethods("/api/me/marks/{piece}", new[] { HttpMethods.Put }, async (HttpContext context, string piece) =>
        {
            try
            {
                account_api served = serve(context);

                marks_request asked;

                try
                {
                    asked = marks_request.from_json(json.as_record(
                        await read_body(context, most: 1500000, refusal: "Die Notizen sind zu gross."), "marks_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                await served.set_marks(piece, asked);

                return answer_nothing();
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // The part_request for one piece goes to set_part, answered with 204.
        app.MapMethods("/api/me/parts/{piece}", new[] { HttpMethods.Put }, async (HttpContext context, string piece) =>
        {
            try
            {
                account_api served = serve(context);

                part_request asked;

                try
                {
                    asked = part_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "part_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                await served.set_part(piece, asked);

                return answer_nothing();
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // No body. The result of overview is returned as JSON.
        app.MapMethods("/api/admin/accounts", new[] { HttpMethods.Get }, async (HttpContext context) =>
        {
            try
            {
                return answer_json((await serve(context).overview()).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // The signup_request goes to set_signup, answered with 204.
        app.MapMethods("/api/admin/signup", new[] { HttpMethods.Put }, async (HttpContext context) =>
        {
            try
            {
                account_api served = serve(context);

                signup_request asked;

                try
                {
                    asked = signup_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "signup_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                await served.set_signup(asked);

                return answer_nothing();
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // The mail_request goes to set_mail, answered with 204.
        app.MapMethods("/api/admin/mail", new[] { HttpMethods.Put }, async (HttpContext context) =>
        {
            try
            {
                account_api served = serve(context);

                mail_request asked;

                try
                {
                    asked = mail_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "mail_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                await served.set_mail(asked);

                return answer_nothing();
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // Takes the same email_request as the login link, but hands it to try_mail and returns its
        // result as JSON.
        app.MapMethods("/api/admin/mail/test", new[] { HttpMethods.Post }, async (HttpContext context) =>
        {
            try
            {
                account_api served = serve(context);

                email_request asked;

                try
                {
                    asked = email_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "email_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                return answer_json((await served.try_mail(asked)).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // POST creates a group from group_request and returns the result of add_group as JSON.
        app.MapMethods("/api/admin/groups", new[] { HttpMethods.Post }, async (HttpContext context) =>
        {
            try
            {
                account_api served = serve(context);

                group_request asked;

                try
                {
                    asked = group_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "group_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                return answer_json((await served.add_group(asked)).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // Uses the same group_request body as adding a group, together with the id from the route,
        // and answers with 204.
        app.MapMethods("/api/admin/groups/{id}", new[] { HttpMethods.Put }, async (HttpContext context, string id) =>
        {
            try
            {
                account_api served = serve(context);

                group_request asked;

                try
                {
                    asked = group_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "group_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                await served.rename_group(id, asked);

                return answer_nothing();
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // No body. remove_group gets the id from the route.
        app.MapMethods("/api/admin/groups/{id}", new[] { HttpMethods.Delete }, async (HttpContext context, string id) =>
        {
            try
            {
                await serve(context).remove_group(id);

                return answer_nothing();
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // group_password_request goes to set_group_password for the group named in the route.
        app.MapMethods("/api/admin/groups/{id}/password", new[] { HttpMethods.Put }, async (HttpContext context, string id) =>
        {
            try
            {
                account_api served = serve(context);

                group_password_request asked;

                try
                {
                    asked = group_password_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "group_password_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                await served.set_group_password(id, asked);

                return answer_nothing();
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // group_guest_link_request goes to set_guest_link for the group named in the route.
        app.MapMethods("/api/admin/groups/{id}/guest-link", new[] { HttpMethods.Put }, async (HttpContext context, string id) =>
        {
            try
            {
                account_api served = serve(context);

                group_guest_link_request asked;

                try
                {
                    asked = group_guest_link_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "group_guest_link_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                await served.set_guest_link(id, asked);

                return answer_nothing();
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // POST creates a user from user_request and returns the result of add_user as JSON.
        app.MapMethods("/api/admin/users", new[] { HttpMethods.Post }, async (HttpContext context) =>
        {
            try
            {
                account_api served = serve(context);

                user_request asked;

                try
                {
                    asked = user_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "user_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                return answer_json((await served.add_user(asked)).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // PUT reuses the user_request body, but only hands it to set_groups for the user named in
        // the route.
        app.MapMethods("/api/admin/users/{id}", new[] { HttpMethods.Put }, async (HttpContext context, string id) =>
        {
            try
            {
                account_api served = serve(context);

                user_request asked;

                try
                {
                    asked = user_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "user_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                await served.set_groups(id, asked);

                return answer_nothing();
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // No body. remove_user gets the id from the route.
        app.MapMethods("/api/admin/users/{id}", new[] { HttpMethods.Delete }, async (HttpContext context, string id) =>
        {
            try
            {
                await serve(context).remove_user(id);

                return answer_nothing();
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });
    }

    /// <summary>
    /// Registers the player settings routes: reading them, and replacing them under the admin path.
    /// </summary>
    public static void map(IEndpointRouteBuilder app,
        Func<HttpContext, player_api> serve)
    {
        app.MapMethods("/api/player", new[] { HttpMethods.Get }, async (HttpContext context) =>
        {
            try
            {
                return answer_json((await serve(context).player()).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        // set_player returns the settings, which are sent back as JSON.
        app.MapMethods("/api/admin/player", new[] { HttpMethods.Put }, async (HttpContext context) =>
        {
            try
            {
                player_api served = serve(context);

                player_setting changed;

                try
                {
                    changed = player_setting.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "player_setting"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                return answer_json((await served.set_player(changed)).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });
    }

    /// <summary>
    /// Registers the routes for takes shared on a piece: listing them, fetching one as sound,
    /// sharing a new one from raw bytes, and removing one.
    /// </summary>
    public static void map(IEndpointRouteBuilder app,
        Func<HttpContext, shared_api> serve)
    {
        app.MapMethods("/api/pieces/{piece}/shared", new[] { HttpMethods.Get }, async (HttpContext context, string piece) =>
        {
            try
            {
                // Each shared take is turned into JSON with its own to_json.
                var takes = await serve(context).shared(piece);

                return answer_json(json.list(takes, found => found.to_json()));
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/pieces/{piece}/shared/{id}", new[] { HttpMethods.Get }, async (HttpContext context, string piece, string id) =>
        {
            try
            {
                // The result of shared_sound goes through answer_file. A disk file gets ranges and
                // caching headers, while a null or other result gives 404.
                return answer_file(await serve(context).shared_sound(piece, id));
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/pieces/{piece}/shared", new[] { HttpMethods.Post }, async (HttpContext context, string piece) =>
        {
            try
            {
                // before_body receives the piece before the recording is read, so a refusal comes
                // before up to 30 << 20 = 31,457,280 bytes are taken in. The bytes reach share as
                // they are, since read_bytes checks no content type.
                shared_api served = serve(context);
                ((asked_first) served).before_body("share", piece);

                return answer_json((await served.share(piece,
                    await read_bytes(context, 30 << 20,
                        "Die Aufnahme ist zu lang zum Teilen."))).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/pieces/{piece}/shared/{id}", new[] { HttpMethods.Delete }, async (HttpContext context, string piece, string id) =>
        {
            try
            {
                // No body. Both route values go to unshare, and the answer is 204.
                await serve(context).unshare(piece, id);

                return answer_nothing();
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });
    }

    /// <summary>
    /// Registers the core site routes: health, session, library, content files, and the creation,
    /// description, search, copy, import, export and removal of pieces, together with their files,
    /// links and notation. It also covers choir settings and notices.
    /// </summary>
    public static void map(IEndpointRouteBuilder app,
        Func<HttpContext, site_api> serve)
    {
        app.MapMethods("/api/health", new[] { HttpMethods.Get }, async (HttpContext context) =>
        {
            try
            {
                // health needs neither a body nor route values, and its result is sent as JSON.
                return answer_json((await serve(context).health()).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/session", new[] { HttpMethods.Get }, async (HttpContext context) =>
        {
            try
            {
                // session takes only the context that serve was given, and its result is sent as
                // JSON.
                return answer_json((await serve(context).session()).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/library", new[] { HttpMethods.Get }, async (HttpContext context) =>
        {
            try
            {
                // The library result is sent as JSON.
                return answer_json((await serve(context).library()).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/content/{piece}/{file}", new[] { HttpMethods.Get }, async (HttpContext context, string piece, string file) =>
        {
            try
            {
                // Content files go through answer_file, so a disk file can be fetched in parts
                // with Range requests and revalidated with its entity tag.
                return answer_file(await serve(context).content(piece, file));
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/pieces/new", new[] { HttpMethods.Post }, async (HttpContext context) =>
        {
            try
            {
                // The title query is read with ToString, which gives an empty string when the
                // parameter is missing and joins repeated values with commas. The same text goes
                // first to before_body and then to create, before read_text takes in up to 5 MB of
                // notation.
                site_api served = serve(context);
                ((asked_first) served).before_body("create", context.Request.Query["title"].ToString());

                // The notation itself, as the whole body text.
                return answer_json((await served.create(
                    context.Request.Query["title"].ToString(),
                    await read_text(context))).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/pieces/{id}", new[] { HttpMethods.Put }, async (HttpContext context, string id) =>
        {
            try
            {
                site_api served = serve(context);

                piece_request asked;

                try
                {
                    // The piece_request goes to describe for the piece in the route, answered with
                    // 204.
                    asked = piece_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "piece_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                await served.describe(id, asked);

                return answer_nothing();
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/search", new[] { HttpMethods.Get }, async (HttpContext context) =>
        {
            try
            {
                // The q query value goes to search unchanged, and each result is turned into JSON.
                var found = await serve(context).search(context.Request.Query["q"]);

                return answer_json(json.list(found, pieces => pieces.to_json()));
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/pieces/{id}/copy", new[] { HttpMethods.Post }, async (HttpContext context, string id) =>
        {
            try
            {
                // No body. copy's result is returned as JSON.
                return answer_json((await serve(context).copy(id)).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/pieces/{id}/files", new[] { HttpMethods.Post }, async (HttpContext context, string id) =>
        {
            try
            {
                // The name query value is passed to both before_body and add_file. before_body
                // runs before up to 80 << 20 = 83,886,080 bytes are read into memory.
                site_api served = serve(context);
                ((asked_first) served).before_body("add_file", id, context.Request.Query["name"]);

                await served.add_file(id, context.Request.Query["name"],
                    await read_bytes(context, 80 << 20,
                        "Die Datei ist zu gross (höchstens 80 MB)."));

                return answer_nothing();
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/pieces/{id}/files/{file}", new[] { HttpMethods.Delete }, async (HttpContext context, string id, string file) =>
        {
            try
            {
                // The {file} route value names the file that remove_file deletes from the piece.
                await serve(context).remove_file(id, file);

                return answer_nothing();
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/pieces/{id}/links", new[] { HttpMethods.Post }, async (HttpContext context, string id) =>
        {
            try
            {
                site_api served = serve(context);

                link_request asked;

                try
                {
                    // The link_request goes to add_link, answered with 204.
                    asked = link_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "link_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                await served.add_link(id, asked);

                return answer_nothing();
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/pieces/{id}/links", new[] { HttpMethods.Delete }, async (HttpContext context, string id) =>
        {
            try
            {
                // The link to remove is named by the url query value, not by a body or a route
                // segment.
                await serve(context).remove_link(id,
                    context.Request.Query["url"]);

                return answer_nothing();
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/admin/choir", new[] { HttpMethods.Put }, async (HttpContext context) =>
        {
            try
            {
                site_api served = serve(context);

                choir_request asked;

                try
                {
                    // The choir_request goes to save_choir, answered with 204.
                    asked = choir_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "choir_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                await served.save_choir(asked);

                return answer_nothing();
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/notices", new[] { HttpMethods.Put }, async (HttpContext context) =>
        {
            try
            {
                site_api served = serve(context);

                notices_request asked;

                try
                {
                    // notices_request goes to save_notices. Its path is not under /api/admin.
                    asked = notices_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "notices_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                await served.save_notices(asked);

                return answer_nothing();
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/admin/choir/name", new[] { HttpMethods.Put }, async (HttpContext context) =>
        {
            try
            {
                site_api served = serve(context);

                person_named asked;

                try
                {
                    // The choir name arrives as a person_named record and goes to name_choir.
                    asked = person_named.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "person_named"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                await served.name_choir(asked);

                return answer_nothing();
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/admin/export", new[] { HttpMethods.Get }, async (HttpContext context) =>
        {
            try
            {
                // The stored_file from pack is sent by answer_file, so a packed_file is removed
                // from disk once the response has closed its stream.
                return answer_file(await serve(context).pack(
                    context.Request.Query["folder"],
                    context.Request.Query["piece"]));
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/admin/pieces", new[] { HttpMethods.Post }, async (HttpContext context) =>
        {
            try
            {
                // The name, replace and existing query values go first to before_body and then to
                // bring. This lets a refusal come before the upload is streamed, through
                // receive_file, to a location of up to 300 MB.
                site_api served = serve(context);
                ((asked_first) served).before_body("bring", context.Request.Query["name"],
                    context.Request.Query["replace"],
                    context.Request.Query["existing"]);

                return answer_json((await served.bring(
                    context.Request.Query["name"],
                    context.Request.Query["replace"],
                    context.Request.Query["existing"],
                    new sent_file(null, location =>
                        receive_file(context, location,
                            300 << 20, "Die Datei ist zu gross (höchstens 300 MB).")))).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/pieces/{id}", new[] { HttpMethods.Delete }, async (HttpContext context, string id) =>
        {
            try
            {
                // No body. The piece named in the route goes to remove, and the answer is 204.
                await serve(context).remove(id);

                return answer_nothing();
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/pieces/{id}/score", new[] { HttpMethods.Put }, async (HttpContext context, string id) =>
        {
            try
            {
                // before_body gets the id and the base query value before the notation text is
                // read. The base value also goes on to save.
                site_api served = serve(context);
                ((asked_first) served).before_body("save", id, context.Request.Query["base"]);

                // The notation itself, as the whole body text.
                return answer_json((await served.save(id,
                    context.Request.Query["base"],
                    await read_text(context))).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/pieces/{id}/score/restore", new[] { HttpMethods.Post }, async (HttpContext context, string id) =>
        {
            try
            {
                // restore takes the base query value and needs no body.
                return answer_json((await serve(context).restore(id,
                    context.Request.Query["base"])).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });
    }

    public static void map(IEndpointRouteBuilder app,
        Func<HttpContext, statistics_api> serve)
    {
        app.MapMethods("/api/admin/statistics", new[] { HttpMethods.Get }, async (HttpContext context) =>
        {
            try
            {
                // No body. The statistics result is sent as JSON.
                return answer_json((await serve(context).statistics()).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });
    }

    public static void map(IEndpointRouteBuilder app,
        Func<HttpContext, tutorials_api> serve)
    {
        app.MapMethods("/api/tutorials", new[] { HttpMethods.Get }, async (HttpContext context) =>
        {
            try
            {
                // tutorials needs no input beyond the context, and its result is sent as JSON.
                return answer_json((await serve(context).tutorials()).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/admin/tutorials", new[] { HttpMethods.Post }, async (HttpContext context) =>
        {
            try
            {
                // The title is converted to string explicitly for before_body. The video is then
                // streamed to disk with int.MaxValue (2,147,483,647 bytes) as its limit, so only a
                // declared or written length past that figure is refused.
                tutorials_api served = serve(context);
                ((asked_first) served).before_body("upload", (string) context.Request.Query["title"]);

                return answer_json((await served.upload(
                    context.Request.Query["title"],
                    new sent_file(null, location =>
                        receive_file(context, location,
                            int.MaxValue, "Das Video ist zu gross.")))
                ).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/admin/tutorials/{id}", new[] { HttpMethods.Put }, async (HttpContext context, string id) =>
        {
            try
            {
                tutorials_api served = serve(context);

                tutorial_text asked;

                try
                {
                    // The tutorial_text goes to describe_video together with the id from the
                    // route.
                    asked = tutorial_text.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "tutorial_text"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                return answer_json((await served.describe_video(id, asked)).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/admin/tutorials/{id}/poster", new[] { HttpMethods.Put }, async (HttpContext context, string id) =>
        {
            try
            {
                // before_body sees the id and the seconds query value before the poster image is
                // read. The image is limited to most_said bytes, with a refusal of its own.
                tutorials_api served = serve(context);
                ((asked_first) served).before_body("poster", id, context.Request.Query["seconds"]);

                return answer_json((await served.poster(
                    id,
                    context.Request.Query["seconds"],
                    await read_bytes(context, site_endpoints.most_said,
                        "Das Vorschaubild ist zu gross (höchstens 1 MB)."))).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/admin/tutorials", new[] { HttpMethods.Put }, async (HttpContext context) =>
        {
            try
            {
                tutorials_api served = serve(context);

                tutorial_order order;

                try
                {
                    // The tutorial_order goes to order_videos, and its result is returned as JSON.
                    order = tutorial_order.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "tutorial_order"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                return answer_json((await served.order_videos(order)).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/admin/tutorials/{id}", new[] { HttpMethods.Delete }, async (HttpContext context, string id) =>
        {
            try
            {
                // Unlike most removals here, remove_video returns a result, which is sent as JSON.
                return answer_json((await serve(context).remove_video(id)).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });
    }

    /// <summary>
    /// Registers the vote routes: listing and opening votes; reading, changing, ending and removing
    /// one vote; and proposing songs, casting ballots and writing posts within a vote.
    /// </summary>
    public static void map(IEndpointRouteBuilder app,
        Func<HttpContext, votes_api> serve)
    {
        app.MapMethods("/api/votes", new[] { HttpMethods.Get }, async (HttpContext context) =>
        {
            try
            {
                // No body. The votes result is sent as JSON.
                return answer_json((await serve(context).votes()).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/votes", new[] { HttpMethods.Post }, async (HttpContext context) =>
        {
            try
            {
                votes_api served = serve(context);

                vote_request asked;

                try
                {
                    // Opening a vote takes a vote_request. The same type is used when changing
                    // one.
                    asked = vote_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "vote_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                return answer_json((await served.open_vote(asked)).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/votes/{id}", new[] { HttpMethods.Get }, async (HttpContext context, string id) =>
        {
            try
            {
                // The vote named in the route is returned as JSON.
                return answer_json((await serve(context).vote(id)).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/votes/{id}", new[] { HttpMethods.Put }, async (HttpContext context, string id) =>
        {
            try
            {
                votes_api served = serve(context);

                vote_request asked;

                try
                {
                    // The same vote_request as for opening goes to change_vote, with the id from
                    // the route.
                    asked = vote_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "vote_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                return answer_json((await served.change_vote(id, asked)).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/votes/{id}/end", new[] { HttpMethods.Post }, async (HttpContext context, string id) =>
        {
            try
            {
                // Ending needs no body. The result of end_vote is returned as JSON.
                return answer_json((await serve(context).end_vote(id)).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/votes/{id}", new[] { HttpMethods.Delete }, async (HttpContext context, string id) =>
        {
            try
            {
                // Removing a whole vote returns nothing, so it is answered with 204, unlike
                // withdrawing a song or deleting a post.
                await serve(context).remove_vote(id);

                return answer_nothing();
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/votes/{id}/songs", new[] { HttpMethods.Post }, async (HttpContext context, string id) =>
        {
            try
            {
                votes_api served = serve(context);

                song_request asked;

                try
                {
                    // The song_request goes to propose for the vote in the route.
                    asked = song_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "song_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                return answer_json((await served.propose(id, asked)).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/votes/{id}/songs/{song}", new[] { HttpMethods.Delete }, async (HttpContext context, string id, string song) =>
        {
            try
            {
                // Both route values go to withdraw, whose result is returned as JSON.
                return answer_json((await serve(context).withdraw(id,
                    song)).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/votes/{id}/ballot", new[] { HttpMethods.Put }, async (HttpContext context, string id) =>
        {
            try
            {
                votes_api served = serve(context);

                ballot_request asked;

                try
                {
                    // The ballot_request goes to cast for the vote in the route.
                    asked = ballot_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "ballot_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                return answer_json((await served.cast(id, asked)).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/votes/{id}/posts", new[] { HttpMethods.Post }, async (HttpContext context, string id) =>
        {
            try
            {
                votes_api served = serve(context);

                post_request asked;

                try
                {
                    // The post_request goes to write for the vote in the route.
                    asked = post_request.from_json(json.as_record(
                        await read_body(context, most: site_endpoints.most_said), "post_request"));
                }
                catch (FormatException wrong)
                {
                    return answer_problem(new request_failed(400, wrong.Message));
                }

                return answer_json((await served.write(id, asked)).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });

        app.MapMethods("/api/votes/{id}/posts/{post}", new[] { HttpMethods.Delete }, async (HttpContext context, string id, string post) =>
        {
            try
            {
                // Both route values go to unwrite, whose result is returned as JSON.
                return answer_json((await serve(context).unwrite(id,
                    post)).to_json());
            }
            catch (request_failed refused)
            {
                return answer_problem(refused);
            }
        });
    }
}
