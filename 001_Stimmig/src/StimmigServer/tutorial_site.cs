/*
 * Answers the tutorial API for the caller. Anyone may read the list, but every change first needs
 * the admin role, and each change hands back the store's updated list.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Stimmig;
using TypedArrays;

namespace StimmigServer;

internal sealed class tutorial_site(tutorial_store videos, caller asking) : tutorials_api, asked_first
{
	private void administration()
	{
		// No role means no sign-in, which gets 401; any role other than admin gets 403.
		if (asking.role == null) throw new request_failed(401, "Bitte zuerst anmelden.");
		if (asking.role != "admin") throw new request_failed(403, "Das kann nur die Verwaltung.");
	}

	public void before_body(string route, string[] placed)
	{
		// Only upload and poster have a raw body. Any other route fails here, so each raw body is
		// checked for admin before it is read.
		if (route is not ("upload" or "poster"))
			throw new InvalidOperationException(route + " has a body that is sent as it is, and nothing says who may send it");
		administration();
	}
	public Task<tutorial_list> tutorials() => Task.FromResult(new tutorial_list(videos.all()));

	public async Task<tutorial_video> upload(string title, sent_file content)
	{
		administration();
		// The title is trimmed, defaults to "Video" and is cut to 120 characters. The store picks
		// the upload path and the receiver writes there.
		return await videos.add(tutorial_store.titled(title), content.receive);
	}

	public Task<tutorial_list> describe_video(string id, tutorial_text text)
	{
		administration();
		return Task.FromResult(new tutorial_list(videos.describe(id, text)));
	}

	public Task<tutorial_list> poster(string id, string seconds, Uint8Array content)
	{
		administration();
		double? length = null;
		if (seconds != null)
		{
			// Parsing uses the invariant culture and allows only 0 up to less than 100000, so NaN
			// is refused; a null value keeps the stored length.
			if (!double.TryParse(seconds, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ||
				!(parsed is >= 0 and < 100000))
				throw new request_failed(400, "Die Länge des Videos ist keine Zahl von Sekunden.");
			// For example, "12.345" becomes 12.3.
			length = Math.Round(parsed, 1);
		}
		return Task.FromResult(new tutorial_list(videos.set_poster(id, site.bytes_of(content), length)));
	}

	public Task<tutorial_list> order_videos(tutorial_order order)
	{
		administration();
		return Task.FromResult(new tutorial_list(videos.order(order.ids)));
	}

	public Task<tutorial_list> remove_video(string id)
	{
		administration();
		return Task.FromResult(new tutorial_list(videos.remove(id)));
	}
}
