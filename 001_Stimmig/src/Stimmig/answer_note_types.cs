/*
 * describes a note's parts in json: answer_take for one take with its lead, scale and path of
 * shared bars, answer_ballot for a vote and its picks, and taken_answers for the counts of an
 * intake. each from_json reads its members by the names its to_json writes, and nested items are
 * passed one by one through json.as_record or json.as_text.
 */
namespace Stimmig;

// the parts of an answer note, each read from and written to json.

internal sealed record class answer_take(string file, string id, string piece, string part, string label,
        double lead, double scale, System.Collections.Generic.List<shared_bar> path) {
    /// <summary>
    /// lead and scale go through json.as_number and so may hold fractions, where the counts in
    /// taken_answers go through json.as_whole.
    /// </summary>
    public static answer_take from_json(json_value value) =>
        new(json.as_text(value.member("file"), "answer_take.file"),
            json.as_text(value.member("id"), "answer_take.id"),
            json.as_text(value.member("piece"), "answer_take.piece"),
            json.as_text(value.member("part"), "answer_take.part"),
            json.as_text(value.member("label"), "answer_take.label"),
            json.as_number(value.member("lead"), "answer_take.lead"),
            json.as_number(value.member("scale"), "answer_take.scale"),
            json.as_list(value.member("path"), "answer_take.path", item => shared_bar.from_json(json.as_record(item, "answer_take.path"))));

    /// <summary>
    /// path is written through shared_bar's own to_json, the counterpart of the
    /// shared_bar.from_json used when reading.
    /// </summary>
    public json_value to_json() =>
        json.@record().@set("file", json.text(file)).@set("id", json.text(id)).@set("piece", json.text(piece))
            .@set("part", json.text(part)).@set("label", json.text(label)).@set("lead", json.number(lead))
            .@set("scale", json.number(scale))
            .@set("path", json.list(path, item => item.to_json()));
}

internal sealed record class answer_ballot(string vote, System.Collections.Generic.List<string> picks) {
    /// <summary>
    /// each pick is checked as text on its own, under the same label as the whole list.
    /// </summary>
    public static answer_ballot from_json(json_value value) =>
        new(json.as_text(value.member("vote"), "answer_ballot.vote"),
            json.as_list(value.member("picks"), "answer_ballot.picks", item => json.as_text(item, "answer_ballot.picks")));

    public json_value to_json() =>
        json.@record().@set("vote", json.text(vote))
            .@set("picks", json.list(picks, item => json.text(item)));
}

// what taking in answers came to: the counts, and the entries that were refused.
internal sealed record class taken_answers(string name, int takes, int known, int ballots,
        System.Collections.Generic.List<string> refused) {
    public static taken_answers from_json(json_value value) =>
        new(json.as_text(value.member("name"), "taken_answers.name"),
            json.as_whole(value.member("takes"), "taken_answers.takes"),
            json.as_whole(value.member("known"), "taken_answers.known"),
            json.as_whole(value.member("ballots"), "taken_answers.ballots"),
            json.as_list(value.member("refused"), "taken_answers.refused",
                item => json.as_text(item, "taken_answers.refused")));

    /// <summary>
    /// the int counts are written with the same json.number used for the doubles in answer_take.
    /// </summary>
    public json_value to_json() =>
        json.@record().@set("name", json.text(name)).@set("takes", json.number(takes)).@set("known", json.number(known))
            .@set("ballots", json.number(ballots))
            .@set("refused", json.list(refused, item => json.text(item)));
}
