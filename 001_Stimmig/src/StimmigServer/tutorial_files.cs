/*
 * Serves the tutorial videos and posters for GET and HEAD, but only files that the tutorial
 * store's list names; any other name, or a listed file missing on disk, answers 404.
 */
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Stimmig;

namespace StimmigServer;

// The server sends the club's tutorial videos and their posters.
internal static class tutorial_files
{
	public static void map(IEndpointRouteBuilder app, tutorial_store videos) =>
		app.MapMethods("/tutorials/{file}", [HttpMethods.Get, HttpMethods.Head], (string file, HttpContext context) =>
		{
			var location = videos.location_of(file);
			if (location == null || !File.Exists(location)) return Results.NotFound();
			// Caching for a year is fine because a name never gets new content: a poster name
			// carries a hash of its bytes, and a video name carries its random id.
			context.Response.Headers.CacheControl = "public, max-age=31536000, immutable";
			return Results.File(location, video_file.type_of(file), enableRangeProcessing: true);
		});
}
