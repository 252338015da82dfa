using System.Text;
using Stimmig;

/// The page's part for the score jobs: a MusicXML file read from disk, checked, or edited through the history.
static class score_jobs
{
    /// The check report of a score, over the measures FROM to TO when they are given.
    public static int check(string file, string[] range)
    {
        Console.Write(range is [var from, var to]
            ? choir_check.report(File.ReadAllText(file), int.Parse(from), int.Parse(to))
            : choir_check.report(File.ReadAllText(file)));
        return 0;
    }

    /// A tempo word on the first bar, undone and done again, as the page's edit, undo and redo buttons do it; the
    /// score written then is what the page hands the server to save.
    public static int edit(string file, string written)
    {
        var score = music_xml.parse(File.ReadAllText(file));
        // The page makes every bar's divisions fit the editing table before the first edit.
        measure_table.prepare(score);
        var history = new edit_history();
        var outcome = history.apply(score, new tempo_word_edit(0, "Andante"), new edit_selection(0, 0, 0, 0));
        if (outcome.error != null)
        {
            Console.Error.WriteLine(outcome.error);
            return 1;
        }
        Console.WriteLine($"edited: {outcome.done}");
        // After each step the page reads the score again from its document.
        score = music_xml.read(score.document);
        Console.WriteLine($"undone: {history.undo(score) != null}, tempo word now «{tempo_edits.tempo_word(music_xml.read(score.document), 0)}»");
        score = music_xml.read(score.document);
        Console.WriteLine($"redone: {history.redo(score) != null}, tempo word now «{tempo_edits.tempo_word(music_xml.read(score.document), 0)}»");
        File.WriteAllText(written, score.document.write(), new UTF8Encoding(false));
        Console.WriteLine($"written: {written}");
        return 0;
    }
}
