/*
 * Converts four records between json_value trees and typed values: each from_json reads named
 * members through the json helpers, and each to_json builds a record under the same key names.
 * Every field is nullable and is read with an as_maybe_* helper and written with a maybe_* helper.
 * Each read passes a label made of the record name and the JSON key, such as
 * profile_request.countIn, next to the member it reads.
 */
namespace Stimmig
{
    sealed record mail_outcome([when_given] string? preview, [when_given] string? warning)
    {
        /// <summary>
        /// Both members are read independently, so a value carrying only a preview or only a
        /// warning still produces a record.
        /// </summary>
        public static mail_outcome from_json(json_value value) =>
            new mail_outcome(
                json.as_maybe_text(value.member("preview"), "mail_outcome.preview"),
                json.as_maybe_text(value.member("warning"), "mail_outcome.warning"));

        public json_value to_json() =>
            json.@record()
                .given("preview", json.maybe_text(preview))
                .given("warning", json.maybe_text(warning));
    }

    sealed record profile_request(
        [when_given] string? name = null,
        [when_given] string? voice = null,
        [when_given] bool? live = null,
        [when_given] bool? metronome = null,
        [when_given] bool? count_in = null,
        [when_given] bool? tint = null,
        [when_given] bool? cursor = null,
        [when_given] bool? glow = null,
        [when_given] bool? syllable = null,
        [when_given] int? rounds = null,
        [when_given] string? venue = null,
        [when_given] bool? tune = null)
    {
        /// <summary>
        /// JSON keys are camelCase while parameters are snake_case, so countIn feeds count_in;
        /// renaming a key here means renaming it in to_json too, or a written profile no longer
        /// reads back the same.
        /// </summary>
        public static profile_request from_json(json_value value) =>
            new profile_request(
                json.as_maybe_text(value.member("name"), "profile_request.name"),
                json.as_maybe_text(value.member("voice"), "profile_request.voice"),
                json.as_maybe_flag(value.member("live"), "profile_request.live"),
                json.as_maybe_flag(value.member("metronome"), "profile_request.metronome"),
                json.as_maybe_flag(value.member("countIn"), "profile_request.countIn"),
                json.as_maybe_flag(value.member("tint"), "profile_request.tint"),
                json.as_maybe_flag(value.member("cursor"), "profile_request.cursor"),
                json.as_maybe_flag(value.member("glow"), "profile_request.glow"),
                json.as_maybe_flag(value.member("syllable"), "profile_request.syllable"),
                json.as_maybe_whole(value.member("rounds"), "profile_request.rounds"),
                json.as_maybe_text(value.member("venue"), "profile_request.venue"),
                json.as_maybe_flag(value.member("tune"), "profile_request.tune"));

        public json_value to_json()
        {
            // maybe_number takes a double?, so the int? is widened first: null stays null and 3
            // becomes 3.0, which from_json reads back through as_maybe_whole.
            double? rounds_number = rounds;
            // Optional members go through given here and in mail_outcome, while shown_request and
            // tour_request below use @set, so the two groups may treat a null member differently.
            return json.@record()
                .given("name", json.maybe_text(name))
                .given("voice", json.maybe_text(voice))
                .given("live", json.maybe_flag(live))
                .given("metronome", json.maybe_flag(metronome))
                .given("countIn", json.maybe_flag(count_in))
                .given("tint", json.maybe_flag(tint))
                .given("cursor", json.maybe_flag(cursor))
                .given("glow", json.maybe_flag(glow))
                .given("syllable", json.maybe_flag(syllable))
                .given("rounds", json.maybe_number(rounds_number))
                .given("venue", json.maybe_text(venue))
                .given("tune", json.maybe_flag(tune));
        }
    }

    sealed record shown_request(bool? show)
    {
        /// <summary>
        /// Only the show member is read; any other members in the value are ignored by this reader.
        /// </summary>
        public static shown_request from_json(json_value value) =>
            new shown_request(json.as_maybe_flag(value.member("show"), "shown_request.show"));

        public json_value to_json() =>
            json.@record().@set("show", json.maybe_flag(show));
    }

    sealed record tour_request(string? state)
    {
        public static tour_request from_json(json_value value) =>
            new tour_request(json.as_maybe_text(value.member("state"), "tour_request.state"));

        /// <summary>
        /// The state text is written under the same key it is read from, keeping to_json and
        /// from_json symmetric.
        /// </summary>
        public json_value to_json() =>
            json.@record().@set("state", json.maybe_text(state));
    }
}
