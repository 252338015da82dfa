/*
 * Maps one measure of a take's path to and from the short JSON keys m, sec and len.
 */
using TypedArrays;

namespace Stimmig;

// One measure on the path of a take.
internal sealed record shared_bar([json_name("m")] int measure, [json_name("sec")] double seconds, [json_name("len")] double length)
{
    /// <summary>
    /// The measure is read with as_whole, while seconds and length are read with as_number.
    /// </summary>
    public static shared_bar from_json(json_value value) =>
        new(json.as_whole(value.member("m"), "shared_bar.m"),
            json.as_number(value.member("sec"), "shared_bar.sec"),
            json.as_number(value.member("len"), "shared_bar.len"));

    public json_value to_json() => json.record().set("m", json.number(measure)).set("sec", json.number(seconds)).set("len", json.number(length));
}
