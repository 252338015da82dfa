using System.Collections.Generic;

namespace Stimmig
{
/// <summary>
/// Stored record of one piece. The C# names are snake_case while the stored keys are camelCase
/// (score_edited is scoreEdited, shared_folder is sharedFolder, no_print is noPrint), and hidden is
/// stored under the key private. Both from_json and to_json spell every key out by hand, so a new
/// field needs its key added in both.
/// </summary>
internal sealed record piece_file(
                      string? title,          // Title of the piece
                      string? subtitle,       // Subtitle of the piece, it can be encoding the piece type.
                      int?    order,          // Order to display the piece.
                      double? tempo,          // Beats-per-minute.
                      List<string>? parts,        // Parts of the piece the file contain.
                      string? score,          // Name of the score file w/o ending.
                      string? pdf,            // Name of the pdf file w/o ending.
                      string? source,         // Name of the source file w/o ending.
                      List<audio_file>? audio,        // Files containing audio recordings of the piece.
                      string? score_edited = null,// Name of the edited score file w/o ending.
                      string? folder       = null,// Extra folder inside each part to store everything in.
                      [json_name("private")]
                      bool?   hidden       = null,// Hide the piece or not. (JSON: private)
                      List<string>? groups         = null,// In which Stimmig groups this exists. (Missing is any group.)
                      string? owner        = null,// Stimmig name of the owner/originator of this piece.
                      string? @group       = null,// Name of the group that owners belong to.
                      string? shared_folder= null,// Name of shared folder, made available to all.
                      List<document_file>? documents  = null,// Documents belonging to the piece.
                      bool?   no_print     = null,// Do not give out a printable pdf.
                      bool?   warmup       = null,// Piece is a warmup piece.
                      string? warmup_direction = null,// Where the piece is in the warmup sections.
                      string? tutorial     = null,// Tutorial search term for composer, style, or mvt folder.
                      string? comp         = null,// Comp search term for composer or style folder.
                      List<link>? links        = null,// Relevant links for the piece.
                      string? score_original = null// Name of the original score file w/o ending.
                      )
{
    // Builds a piece from its stored record; every member is read with a maybe reader into a
    // nullable field. Each read is labelled with the record and key, as in piece_file.title. Items
    // of parts and groups must be text. Items of audio, documents and links must be records, each
    // passed to that type's own from_json.
    public static piece_file from_json(json_value value)
      => new piece_file(title              : value.member("title").as_maybe_text("piece_file.title"),
                        subtitle           : value.member("subtitle").as_maybe_text("piece_file.subtitle"),
                        order              : value.member("order").as_maybe_whole("piece_file.order"),
                        tempo              : value.member("tempo").as_maybe_number("piece_file.tempo"),
                        parts              : value.member("parts").as_maybe_list("piece_file.parts", item => item.as_text("piece_file.parts")),
                        score              : value.member("score").as_maybe_text("piece_file.score"),
                        pdf                : value.member("pdf").as_maybe_text("piece_file.pdf"),
                        source             : value.member("source").as_maybe_text("piece_file.source"),
                        audio              : value.member("audio").as_maybe_list("piece_file.audio", item => audio_file.from_json(item.as_record("piece_file.audio"))),
                        score_edited       : value.member("scoreEdited").as_maybe_text("piece_file.scoreEdited"),
                        folder             : value.member("folder").as_maybe_text("piece_file.folder"),
                        hidden             : value.member("private").as_maybe_flag("piece_file.private"),
                        groups             : value.member("groups").as_maybe_list("piece_file.groups", item => item.as_text("piece_file.groups")),
                        owner              : value.member("owner").as_maybe_text("piece_file.owner"),
                        group              : value.member("group").as_maybe_text("piece_file.group"),
                        shared_folder      : value.member("sharedFolder").as_maybe_text("piece_file.sharedFolder"),
                        documents          : value.member("documents").as_maybe_list("piece_file.documents", item => document_file.from_json(item.as_record("piece_file.documents"))),
                        no_print           : value.member("noPrint").as_maybe_flag("piece_file.noPrint"),
                        warmup             : value.member("warmup").as_maybe_flag("piece_file.warmup"),
                        warmup_direction   : value.member("warmupDirection").as_maybe_text("piece_file.warmupDirection"),
                        tutorial           : value.member("tutorial").as_maybe_text("piece_file.tutorial"),
                        comp               : value.member("comp").as_maybe_text("piece_file.comp"),
                        links              : value.member("links").as_maybe_list("piece_file.links", item => link.from_json(item.as_record("piece_file.links"))),
                        score_original     : value.member("scoreOriginal").as_maybe_text("piece_file.scoreOriginal")
                        );

    // Writes every field back under the same keys from_json reads, so a piece survives a round
    // trip. Order goes out through maybe_number though it is read with as_maybe_whole, and it
    // stays a whole number only because it is held as int.
    public json_value to_json()
      => Stimmig.json.record()
           .set("title"          , json.maybe_text(title))
           .set("subtitle"       , json.maybe_text(subtitle))
           .set("order"          , json.maybe_number(order))
           .set("tempo"          , json.maybe_number(tempo))
           .set("parts"          , json.maybe_list(parts, item => json.text(item)))
           .set("score"          , json.maybe_text(score))
           .set("pdf"            , json.maybe_text(pdf))
           .set("source"         , json.maybe_text(source))
           .set("audio"          , json.maybe_list(audio, item => item.to_json()))
           .set("scoreEdited"    , json.maybe_text(score_edited))
           .set("folder"         , json.maybe_text(folder))
           .set("private"        , json.maybe_flag(hidden))
           .set("groups"         , json.maybe_list(groups, item => json.text(item)))
           .set("owner"          , json.maybe_text(owner))
           .set("group"          , json.maybe_text(group))
           .set("sharedFolder"   , json.maybe_text(shared_folder))
           .set("documents"      , json.maybe_list(documents, item => item.to_json()))
           .set("noPrint"        , json.maybe_flag(no_print))
           .set("warmup"         , json.maybe_flag(warmup))
           .set("warmupDirection", json.maybe_text(warmup_direction))
           .set("tutorial"       , json.maybe_text(tutorial))
           .set("comp"           , json.maybe_text(comp))
           .set("links"          , json.maybe_list(links, item => item.to_json()))
           .set("scoreOriginal"  , json.maybe_text(score_original));
}

}
