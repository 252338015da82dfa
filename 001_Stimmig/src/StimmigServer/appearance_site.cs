namespace StimmigServer;

using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using Stimmig;

/// <summary>The appearance routes: what the look is, and setting it, which only the administration may.</summary>
sealed class appearance_site : Stimmig.appearance_api, Stimmig.asked_first
{
	appearance_store looks;

	/// <summary>Who is asking.</summary>
	caller caller;

	public appearance_site(appearance_store looks, caller asking)
	{
		this.looks = looks;
		this.caller = asking;
	}

	/// <summary>
	/// No role gives 401, and a role other than "admin" gives 403.
	/// </summary>
	void administration()
	{
		if (caller.role is null)
		{
			throw new request_failed(401, "Bitte zuerst anmelden.");
		}
		if (caller.role != "admin")
		{
			throw new request_failed(403, "Das kann nur die Verwaltung.");
		}
	}

	/// <summary>What the look is now; nothing is changed.</summary>
	public Task<Stimmig.appearance> appearance()
	{
		return Task.FromResult(looks.now().told);
	}

	/// <summary>Sets the two colours, each what is given, and answers what the look is now.</summary>
	public Task<Stimmig.appearance> colour(Stimmig.appearance_colours colours)
	{
		// Checked before anything is written.
		administration();
		looks.set_colours(colours);
		// The look is read again after the write, so the answer shows the new colours.
		return appearance();
	}

	/// <summary>Checks the route is the one whose body is taken as it is, and that the administration sends it.</summary>
	public void before_body(string route, string[] placed)
	{
		// Any other route with a body taken as it is fails here, so it cannot pass without a check
		// of who sends it.
		if (route != "picture")
		{
			throw new InvalidOperationException(
				route + " has a body that is sent as it is, and nothing says who may send it"
				);
		}
		// This runs before the body is taken, so a caller who is not the administration is turned
		// away first.
		administration();
	}

	/// <summary>Sets the picture.</summary>
	public Task<Stimmig.appearance> picture(TypedArrays.Uint8Array content)
	{
		administration();
		looks.set_image(site.bytes_of(content));
		return appearance();
	}

	/// <summary>Takes the picture away and answers what the look is now.</summary>
	public Task<Stimmig.appearance> unpicture()
	{
		administration();
		looks.remove_image();
		return appearance();
	}
}

/// <summary>Serves the look: the style sheet and the choir image.</summary>
/// <remarks>
/// `theme.css` and `choir-image/<hash>`. The style sheet carries a tag of its bytes and is
/// answered with 304 when the request names that tag. A picture's address is its own hash,
/// so that one is cached for good.
/// </remarks>
static class appearance_files
{
	public static void map(IEndpointRouteBuilder app, appearance_store looks)
	{
		app.MapGet("/theme.css", (HttpContext context) =>
		{
			var look = looks.now();
			return tagged(context, look.tag, () => Results.Text(look.css, "text/css; charset=utf-8"));
		});
		app.MapGet("/choir-image/{hash}", (string hash, HttpContext context) =>
		{
			var image = looks.now().image;
			// An address with an older hash gives 404 once the picture has changed.
			if (image is null || image.hash != hash)
			{
				return Results.NotFound();
			}
			// 31536000 seconds is 365 × 86400, one year. The address changes whenever the bytes
			// change.
			context.Response.Headers.CacheControl = "public, max-age=31536000, immutable";
			return Results.Bytes(image.bytes, image.type);
		});
	}

	static IResult tagged(HttpContext context, string tag, Func<IResult> answer)
	{
		// The tag is sent on the 304 answer as well.
		context.Response.Headers["ETag"] = tag;
		// Only the exact tag matches. A list of tags or a weak tag gets the full style sheet.
		if (context.Request.Headers["If-None-Match"].ToString() == tag)
		{
			return Results.StatusCode(StatusCodes.Status304NotModified);
		}
		return answer();
	}
}
