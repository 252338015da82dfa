using System.Linq.Expressions;

namespace Stimmig
{
/// <summary>
/// Notice shown on restricted pages; only group carries the when_given mark.
/// </summary>
internal sealed record notice_file(
                       string? title,           // Given to table of content; can be null when no document.
                       string? text,            // Markdown document to be displayed.
                       string? folder = null,  // If not null, the folder the element pertains to. (If null, on all confidential pages.)
                       [when_given]
                       string? group = null// If not null, the Stimmig group(s) the notice applies to.
                       )
{
    public static notice_file from_json(json_value value)
      => new notice_file(title     : value.member("title").as_maybe_text("notice_file.title"),
                         text      : value.member("text").as_maybe_text("notice_file.text"),
                         folder    : value.member("folder").as_maybe_text("notice_file.folder"),
                         group     : value.member("group").as_maybe_text("notice_file.group")
                         );

    /// <summary>
    /// Group is written with given rather than set, matching its when_given mark; the other three
    /// keys use set as in piece_file.
    /// </summary>
    public json_value to_json()
      => Stimmig.json.record()
           .set("title"      , json.maybe_text(title))
           .set("text"       , json.maybe_text(text))
           .set("folder"     , json.maybe_text(folder))
           .given("group"    , json.maybe_text(group));
}

}
