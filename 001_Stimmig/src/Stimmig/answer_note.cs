/*
 * turns one learner's rehearsal note to and from a json record: from_json reads the six members by
 * name and hands each take and ballot to its own from_json, and to_json writes those same six
 * names, so what to_json writes has every member from_json asks for.
 */
namespace Stimmig;

// the notes one learner's rehearsal took, as one json record: who they are, when, what was taken and what
// the ballots came to.
internal sealed record class answer_note(int format, string learner, string name, string sent,
        System.Collections.Generic.List<answer_take> takes, System.Collections.Generic.List<answer_ballot> ballots) {
    /// <summary>
    /// every list item is passed through json.as_record before its type's from_json sees it.
    /// </summary>
    public static answer_note from_json(json_value value) =>
        new(json.as_whole(value.member("format"), "answer_note.format"),
            json.as_text(value.member("learner"), "answer_note.learner"),
            json.as_text(value.member("name"), "answer_note.name"),
            json.as_text(value.member("sent"), "answer_note.sent"),
            json.as_list(value.member("takes"), "answer_note.takes",
                item => answer_take.from_json(json.as_record(item, "answer_note.takes"))),
            json.as_list(value.member("ballots"), "answer_note.ballots",
                item => answer_ballot.from_json(json.as_record(item, "answer_note.ballots"))));

    public json_value to_json() =>
        json.@record().@set("format", json.number(format)).@set("learner", json.text(learner))
            .@set("name", json.text(name))
            .@set("sent", json.text(sent))
            .@set("takes", json.list(takes, item => item.to_json()))
            .@set("ballots", json.list(ballots, item => item.to_json()));
}
