namespace Stimmig;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TypedArrays;

/// <summary>
/// One tutorial video: its id, title, description, length, file, poster,
/// and version, as the server keeps it.
/// </summary>
sealed record tutorial_video(string id, string title, string description,
    double seconds, string file, string poster, int version)
{
    /// <summary>
    /// The record as read off the server.
    /// </summary>
    public static tutorial_video from_json(json_value value)
    {
        // Every field is required. Each is read under its own wire name, labelled with the record
        // and member.
        return new tutorial_video(
            id: json.as_text(value.member("id"), "tutorial_video.id"),
            title: json.as_text(value.member("title"), "tutorial_video.title"),
            description: json.as_text(value.member("description"), "tutorial_video.description"),
            seconds: json.as_number(value.member("seconds"), "tutorial_video.seconds"),
            file: json.as_text(value.member("file"), "tutorial_video.file"),
            poster: json.as_text(value.member("poster"), "tutorial_video.poster"),
            version: json.as_whole(value.member("version"), "tutorial_video.version")
        );
    }

    /// <summary>
    /// The record, as the server reads it.
    /// </summary>
    public json_value to_json()
    {
        // The keys mirror from_json, so a record read and written back keeps its names.
        return json.@record()
            .@set("id", json.text(id))
            .@set("title", json.text(title))
            .@set("description", json.text(description))
            .@set("seconds", json.number(seconds))
            .@set("file", json.text(file))
            .@set("poster", json.text(poster))
            .@set("version", json.number(version));
    }
}

/// <summary>
/// The whole manifest, the shape most tutorial endpoints answer with.
/// </summary>
sealed record tutorial_list(List<tutorial_video> videos)
{
    /// <summary>
    /// The record as read off the server.
    /// </summary>
    public static tutorial_list from_json(json_value value)
    {
        // Each item must itself be a record, labelled with the list's name.
        return new tutorial_list(
            videos: json.as_list(value.member("videos"), "tutorial_list.videos",
                item => tutorial_video.from_json(
                    json.as_record(item, "tutorial_list.videos")
                )
            )
        );
    }

    /// <summary>
    /// The record, as the server reads it.
    /// </summary>
    public json_value to_json()
    {
        return json.@record()
            .@set("videos", json.list(videos,
                item => item.to_json()
            ));
    }
}

/// <summary>
/// The fields a description carries. Any of them may be left out.
/// </summary>
sealed record tutorial_text(string title, string description, int? version)
{
    /// <summary>
    /// The record as read off the server.
    /// </summary>
    public static tutorial_text from_json(json_value value)
    {
        // The maybe readers let each field be missing. A missing version comes out as null.
        return new tutorial_text(
            title: json.as_maybe_text(value.member("title"), "tutorial_text.title"),
            description: json.as_maybe_text(value.member("description"), "tutorial_text.description"),
            version: json.as_maybe_whole(value.member("version"), "tutorial_text.version")
        );
    }

    /// <summary>
    /// The record, as the server reads it.
    /// </summary>
    public json_value to_json()
    {
        // Null fields go through the maybe writers, mirroring the optional fields read in
        // from_json.
        return json.@record()
            .@set("title", json.maybe_text(title))
            .@set("description", json.maybe_text(description))
            .@set("version", json.maybe_number(version));
    }
}

/// <summary>
/// The schedule: the video ids in the order to show them.
/// </summary>
sealed record tutorial_order(List<string> ids)
{
    /// <summary>
    /// The record as read off the server.
    /// </summary>
    public static tutorial_order from_json(json_value value)
    {
        // Every id must be text.
        return new tutorial_order(
            ids: json.as_list(value.member("ids"), "tutorial_order.ids",
                item => json.as_text(item, "tutorial_order.ids")
            )
        );
    }

    /// <summary>
    /// The record, as the server reads it.
    /// </summary>
    public json_value to_json()
    {
        return json.@record()
            .@set("ids", json.list(ids,
                item => json.text(item)
            ));
    }
}

/// <summary>
/// Talks to the server's tutorial endpoints.
/// </summary>
sealed class tutorials_requests : request_sender, tutorials_api
{
    /// <summary>
    /// The transport goes to the base class, which does the actual sending.
    /// </summary>
    public tutorials_requests(transport send) : base(send)
    {
    }

    /// <summary>
    /// What /api/tutorials answers: the manifest in schedule order.
    /// </summary>
    public async Task<tutorial_list> tutorials()
    {
        // A GET with no body. The answer must be a record holding the manifest.
        return tutorial_list.from_json(json.as_record(
            await this.ask("GET", "/api/tutorials", null),
            "tutorial_list"
        ));
    }

    /// <summary>
    /// Uploads a video under the given title. The server answers just the
    /// new video's record.
    /// </summary>
    public async Task<tutorial_video> upload(string title, sent_file content)
    {
        // The title travels in the query, and the body is the raw file bytes. Unlike the other
        // admin calls, the answer is one video record, not the manifest.
        return tutorial_video.from_json(json.as_record(
            await this.ask("POST",
                request_sender.asked("/api/admin/tutorials", "title", title),
                new sent_body("application/octet-stream", "", content.bytes)),
            "tutorial_video"
        ));
    }

    /// <summary>
    /// Saves the title and the description text. Either may be left out.
    /// </summary>
    public async Task<tutorial_list> describe_video(string id, tutorial_text text)
    {
        // The id passes through part before it joins the path. The answer is the whole manifest.
        return tutorial_list.from_json(json.as_record(
            await this.ask("PUT", "/api/admin/tutorials/" + request_sender.part(id),
                request_sender.as_json(text.to_json())),
            "tutorial_list"
        ));
    }

    /// <summary>
    /// Stores the poster image of the video, along with the seek point it
    /// was taken at.
    /// </summary>
    public async Task<tutorial_list> poster(string id, string seconds, Uint8Array content)
    {
        // The seek point goes in the query as text. The bytes are sent as image/jpeg as they are,
        // with nothing checked here.
        return tutorial_list.from_json(json.as_record(
            await this.ask("PUT",
                request_sender.asked("/api/admin/tutorials/" + request_sender.part(id) + "/poster",
                    "seconds", seconds),
                new sent_body("image/jpeg", "", content)),
            "tutorial_list"
        ));
    }

    /// <summary>
    /// Saves the videos top to bottom as the studio sorted them.
    /// </summary>
    public async Task<tutorial_list> order_videos(tutorial_order order)
    {
        // The PUT goes to the collection path with no id, which is what sets it apart from
        // describe_video.
        return tutorial_list.from_json(json.as_record(
            await this.ask("PUT", "/api/admin/tutorials",
                request_sender.as_json(order.to_json())),
            "tutorial_list"
        ));
    }

    /// <summary>
    /// Takes the video out of the list.
    /// </summary>
    public async Task<tutorial_list> remove_video(string id)
    {
        // A DELETE with no body. The answer is the manifest that is left.
        return tutorial_list.from_json(json.as_record(
            await this.ask("DELETE", "/api/admin/tutorials/" + request_sender.part(id), null),
            "tutorial_list"
        ));
    }
}
