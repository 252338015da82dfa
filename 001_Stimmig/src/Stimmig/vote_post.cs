

/*
 * Maps a poll discussion post to and from json_value. vote_poll's from_json and to_json call these
 * methods for each entry of its posts list.
 */
namespace Stimmig;


///<summary>A post in a poll's discussion.</summary>
internal sealed record vote_post(string id, string author, string author_name, string text, string written)
{
   /// <summary>
   /// Reads the five text members, taking author_name from the key "authorName".
   /// </summary>
   public static vote_post from_json(json_value value) =>
      new vote_post(json.as_text(value.member("id"), "vote_post.id"), json.as_text(value.member("author"), "vote_post.author"),
         json.as_text(value.member("authorName"), "vote_post.authorName"), json.as_text(value.member("text"), "vote_post.text"),
         json.as_text(value.member("written"), "vote_post.written"));


   /// <summary>
   /// Writes the same five keys that from_json reads.
   /// </summary>
   public json_value to_json() =>
      json.record().set("id", json.text(id)).set("author", json.text(author)).set("authorName", json.text(author_name))
         .set("text", json.text(text)).set("written", json.text(written));
}
