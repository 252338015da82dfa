/*
 * Records for ballots and polls, each of which converts itself to and from a json_value tree.
 * from_json reads every field with a json.as_* helper, passing a camelCase key and a label such as
 * "vote_poll.title". to_json chains set calls onto json.record() under the same keys. vote_poll
 * nests lists of songs, ballots and posts, and it hands each element to that element type's own
 * from_json or to_json, so the poll's layout is built from theirs. Parameters that are nullable
 * with a null default go through the maybe_ helpers on both sides.
 */
using System.Collections.Generic;


namespace Stimmig;


///<summary>A ballot someone has cast in a poll.</summary>
internal sealed record vote_ballot(string voter, string voter_name, string three, string two, string one,
   string cast, List<string>? picks = null)
{
   // a ballot someone's cast, as the data holds it.
   public static vote_ballot from_json(json_value value) =>
      new vote_ballot(json.as_text(value.member("voter"), "vote_ballot.voter"),
         json.as_text(value.member("voterName"), "vote_ballot.voterName"), json.as_text(value.member("three"), "vote_ballot.three"),
         json.as_text(value.member("two"), "vote_ballot.two"), json.as_text(value.member("one"), "vote_ballot.one"),
         json.as_text(value.member("cast"), "vote_ballot.cast"),
         json.as_maybe_list(value.member("picks"), "vote_ballot.picks", (json_value item) => json.as_text(item, "vote_ballot.picks")));


   /// <summary>
   /// Writes back exactly the keys that from_json reads, with voter_name under "voterName", so a
   /// ballot that is read and then written keeps the same member names. picks may be null, so it
   /// goes through json.maybe_list to match the as_maybe_list read, and each pick id is written as
   /// plain text.
   /// </summary>
   public json_value to_json() =>
      json.record().set("voter", json.text(voter)).set("voterName", json.text(voter_name))
         .set("three", json.text(three)).set("two", json.text(two)).set("one", json.text(one))
         .set("cast", json.text(cast)).set("picks", json.maybe_list(picks,
            (string id) => json.text(id)));
}


///<summary>An election with a deadline.</summary>
internal sealed record vote_poll(string id, string title, string about, string group, string group_name,
   string opener, string opener_name, string opened, string closes, string ended, int most_songs,
   List<vote_song> songs, List<vote_ballot> ballots, List<vote_post> posts,
   bool? secret = null, int? ranks = null, int? per_song = null)
{
   /// <summary>
   /// Each list element first passes through json.as_record under its list's own label, for example
   /// "vote_poll.ballots", and only then goes to vote_ballot.from_json, which reads its members
   /// from that record. mostSongs is read with as_whole into the int most_songs. secret, ranks and
   /// perSong use the as_maybe_ readers that feed the nullable bool? and int? parameters.
   /// </summary>
   public static vote_poll from_json(json_value value) =>
      new vote_poll(json.as_text(value.member("id"), "vote_poll.id"), json.as_text(value.member("title"), "vote_poll.title"),
         json.as_text(value.member("about"), "vote_poll.about"), json.as_text(value.member("group"), "vote_poll.group"),
         json.as_text(value.member("groupName"), "vote_poll.groupName"), json.as_text(value.member("opener"), "vote_poll.opener"),
         json.as_text(value.member("openerName"), "vote_poll.openerName"), json.as_text(value.member("opened"), "vote_poll.opened"),
         json.as_text(value.member("closes"), "vote_poll.closes"), json.as_text(value.member("ended"), "vote_poll.ended"),
         json.as_whole(value.member("mostSongs"), "vote_poll.mostSongs"),
         json.as_list(value.member("songs"), "vote_poll.songs", (json_value item) => vote_song.from_json(json.as_record(item, "vote_poll.songs"))),
         json.as_list(value.member("ballots"), "vote_poll.ballots", (json_value item) => vote_ballot.from_json(json.as_record(item,
            "vote_poll.ballots"))),
         json.as_list(value.member("posts"), "vote_poll.posts", (json_value item) => vote_post.from_json(json.as_record(item,
            "vote_poll.posts"))),
         json.as_maybe_flag(value.member("secret"), "vote_poll.secret"), json.as_maybe_whole(value.member("ranks"), "vote_poll.ranks"),
         json.as_maybe_whole(value.member("perSong"), "vote_poll.perSong"));


   /// <summary>
   /// most_songs goes out as a plain number while from_json reads it back as a whole, so the keys
   /// and kinds here must stay in step with from_json.
   /// </summary>
   public json_value to_json() =>
      json.record().set("id", json.text(id)).set("title", json.text(title)).set("about", json.text(about))
         .set("group", json.text(group)).set("groupName", json.text(group_name)).set("opener", json.text(opener))
         .set("openerName", json.text(opener_name)).set("opened", json.text(opened)).set("closes", json.text(closes))
         .set("ended", json.text(ended)).set("mostSongs", json.number(most_songs))
         .set("songs", json.list(songs, (vote_song item) => item.to_json()))
         .set("ballots", json.list(ballots, (vote_ballot item) => item.to_json()))
         .set("posts", json.list(posts, (vote_post item) => item.to_json()))
         .set("secret", json.maybe_flag(secret)).set("ranks", json.maybe_number(ranks))
         .set("perSong", json.maybe_number(per_song));
}
