using System;
using System.Linq;

namespace Stimmig;

// Guesses whether a direction or some words are a tempo marking.
internal static class tempo_words
{
    // Tempo terms in Italian, German, French and English.
    private static readonly string[] known = new string[]
    {
        "grave", "largo", "larghetto", "lento", "adagio", "adagietto",
        "andante", "andantino", "moderato", "allegretto", "allegro", "vivace",
        "vivo", "presto", "prestissimo", "maestoso", "tempo", "mosso", "moto",
        "rit", "ritard", "ritardando", "riten", "ritenuto", "rall",
        "rallentando", "accel", "accelerando", "string", "stringendo",
        "allarg", "allargando", "rubato",
        // German
        "langsam", "langsamer", "ruhig", "ruhiger", "mässig", "mäßig",
        "gehend", "bewegt", "bewegter", "fliessend", "fließend", "lebhaft",
        "schnell", "schneller", "rasch", "breit", "getragen",
        // French
        "lent", "modéré", "vif", "vite", "animé",
        // English
        "slow", "slowly", "slower", "fast", "faster", "lively", "moderately",
    };

    // Any character that is not a letter ends a word, so a term followed by punctuation
    // still counts, while a term inside a longer word does not.
    public static bool has (string text)
    {
        string word = "";
        // The added space ends the last word, so a term at the very end is still checked.
        string letters = text.ToLowerInvariant() + " ";
        for (int i = 0; i < letters.Length; i++)
        {
            char letter = letters[i];
            // Accented letters and ß count as letters, so "mäßig" and "modéré" stay whole words.
            if (char.IsLetter(letter)) word += letter;
            else
            {
                // "Allegro, ma non troppo" matches at the comma, while "allegrissimo" is one word
                // and does not.
                if (known.Contains(word)) return true;
                word = "";
            }
        }
        return false;
    }

    // A direction marks a tempo when its sound sets a positive tempo, when it
    // holds a metronome mark, or when its words hold a tempo term or are set
    // in bold.
    public static bool said_by (xml_element direction)
    {
        // A missing sound or attribute reads as 0 and unreadable text as NaN, and neither counts.
        if (loose.number(direction.child("sound")?.attribute("tempo")) > 0) return true;
        // Bold words count even when they hold no known term.
        return direction.children("direction-type").Any(type =>
            type.child("metronome") != null ||
            type.children("words").Any(words => has(words.text) || words.attribute("font-weight") == "bold"));
    }
}
