/*
 * Converts site appearance settings to and from JSON and reads or changes them over HTTP.
 * look_colours holds three colour strings, while appearance_colours and appearance each carry
 * optional light and dark sets, and appearance adds an optional image. Each request method makes
 * one call through the inherited ask and decodes the reply with appearance.from_json, so every
 * call returns the whole appearance.
 */
using System.Threading.Tasks;

namespace Stimmig;

internal sealed record look_colours(string paper, string text, string accent)
{
    /// <summary>
    /// Each member must read as text; the second argument to json.as_text is that field's path
    /// label.
    /// </summary>
    public static look_colours from_json(json_value value) =>
        new(json.as_text(value.member("paper"), "look_colours.paper"),
            json.as_text(value.member("text"), "look_colours.text"),
            json.as_text(value.member("accent"), "look_colours.accent"));

    public json_value to_json() => json.record()
        .set("paper", json.text(paper))
        .set("text", json.text(text))
        .set("accent", json.text(accent));
}

internal sealed record appearance_colours(look_colours? light, look_colours? dark)
{
    /// <summary>
    /// When as_maybe_record yields null the matching side stays null; otherwise that record is
    /// parsed as look_colours.
    /// </summary>
    public static appearance_colours from_json(json_value value)
    {
        json_value? light = json.as_maybe_record(value.member("light"), "appearance_colours.light");
        look_colours? light_colours = light is null ? null : look_colours.from_json(light);
        json_value? dark = json.as_maybe_record(value.member("dark"), "appearance_colours.dark");
        return new appearance_colours(light_colours,
            dark is null ? null : look_colours.from_json(dark));
    }

    /// <summary>
    /// Both keys are set on every call, with json.nothing() in place of a null side.
    /// </summary>
    public json_value to_json() => json.record()
        .set("light", light is null ? json.nothing() : light.to_json())
        .set("dark", dark is null ? json.nothing() : dark.to_json());
}

internal sealed record appearance(look_colours? light, look_colours? dark, [when_given] string? image)
{
    public static appearance from_json(json_value value)
    {
        json_value? light = json.as_maybe_record(value.member("light"), "appearance.light");
        look_colours? light_colours = light is null ? null : look_colours.from_json(light);
        json_value? dark = json.as_maybe_record(value.member("dark"), "appearance.dark");
        return new appearance(light_colours,
            dark is null ? null : look_colours.from_json(dark),
            json.as_maybe_text(value.member("image"), "appearance.image"));
    }

    /// <summary>
    /// Unlike the colours, image goes through given rather than set, matching the when_given mark
    /// on its parameter.
    /// </summary>
    public json_value to_json() => json.record()
        .set("light", light is null ? json.nothing() : light.to_json())
        .set("dark", dark is null ? json.nothing() : dark.to_json())
        .given("image", json.maybe_text(image));
}

internal sealed class appearance_requests : request_sender, appearance_api
{
    public appearance_requests(transport send) : base(send) { }

    /// <summary>
    /// Stimmig.appearance is written in full because inside this class the bare name appearance
    /// means this method.
    /// </summary>
    public async Task<appearance> appearance() =>
        Stimmig.appearance.from_json(json.as_record(await ask("GET", "/api/appearance", null), "appearance"));

    public async Task<appearance> colour(appearance_colours colours) =>
        Stimmig.appearance.from_json(json.as_record(await ask("PUT", "/api/admin/appearance", as_json(colours.to_json())), "appearance"));

    /// <summary>
    /// The picture is sent as raw bytes under application/octet-stream rather than as JSON.
    /// </summary>
    public async Task<appearance> picture(TypedArrays.Uint8Array content) =>
        Stimmig.appearance.from_json(json.as_record(await ask("PUT", "/api/admin/appearance/image", new sent_body("application/octet-stream", "", content)), "appearance"));

    public async Task<appearance> unpicture() =>
        Stimmig.appearance.from_json(json.as_record(await ask("DELETE", "/api/admin/appearance/image", null), "appearance"));
}
