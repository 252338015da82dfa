namespace Stimmig {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using JavaScript;

//! Takt einfuegen/entfernen und Wiederholungen, Schlussstriche, Volten und Insprunge setzen

static class bar_edits {
  //! Reihenfolge innerhalb einer Taktlinie: <bar-style>, <footnote>, <level>, <wavy-line>,
  //! <segno>, <coda>, <fermata>, <ending>, <repeat>
  private static readonly System.Collections.Generic.List<string> barline_order =
    new System.Collections.Generic.List<string> {
      "bar-style", "footnote", "level", "wavy-line", "segno", "coda", "fermata", "ending", "repeat" };

  //! Erste Zahl aus einer <measure number="">-Angabe (auch "12a", "-1", "+1"); NaN wenn
  //! keine da ist - Anfangstakte heissen haeufig "0".
  private static double leading_number(string text) {
    var trimmed = loose.trimmed(text ?? "");
    // An optional sign must be followed by a digit; "a1" or an empty value give NaN.
    var at = (trimmed.Length > 0 && (trimmed[0] == '+' || trimmed[0] == '-')) ? 1 : 0;
    return (at < trimmed.Length && trimmed[at] >= '0' && trimmed[at] <= '9')
      ? loose.leading_whole(trimmed) : double.NaN;
  }

  //! Neue Taktnummern von vorn nach hinten durchzaehlen - ab der Nummer des ersten Taktes
  //! der Stimme (sonst ab 1).
  public static void renumber(xml_element part) {
    var measures = part.children("measure");
    // The first bar keeps its number and the rest count on from it. "0" gives 0, 1, 2 ... and "-1"
    // gives -1, 0, 1 ...; with no usable number counting starts at 1.
    var first = measures.Count > 0 ? leading_number(measures[0].attribute("number")) : double.NaN;
    for (var at = 0; at < measures.Count; at++)
      measures[at].set_attribute("number", JsText.number((double.IsNaN(first) ? 1 : first) + at));
  }

  //! Der <barline> rechts eines Taktes (Standard: nicht mit location markiert)
  public static xml_element right_barline(xml_element bar) {
    // A barline without location counts as right. The first match wins, null if there is none.
    return bar.children("barline").Find(
      line => (line.attribute("location") ?? "right") == "right");
  }

  //! Der <barline> links eines Taktes
  public static xml_element left_barline(xml_element bar) {
    return bar.children("barline").Find(line => line.attribute("location") == "left");
  }

  //! Einen rechten Taktstrich (ohne Wiederholung) an einen neuen letzten Takt weitergeben
  private static void move_final_barline(xml_element from, xml_element to) {
    var line = right_barline(from);
    // A repeat stays with the bar it closes, and a barline already on the target is not replaced.
    if (line != null && line.child("repeat") == null && right_barline(to) == null) to.append(line);
  }

  //! Die Stimmnummer der ersten Note einer Stimme (sonst "1")
  private static string voice_of(score_part part) {
    var note = part.element.query("note");
    var voice = note != null ? note_writing.said(note, "voice") : null;
    return string.IsNullOrEmpty(voice) ? "1" : voice;
  }

  //! Eine ganze ausgefuelte Pause fuer einen neuen Takt, eine ganze Taktdauer lang
  private static xml_element whole_rest(double duration, string voice) {
    xml_element note = xml.element("note", ""), rest = xml.element("rest", "");
    rest.set_attribute("measure", "yes");
    note.append(rest);
    note.append(xml.element("duration", JsText.number(duration)));
    note.append(xml.element("voice", voice));
    return note;
  }

  //! Einen leeren Takt in alle Stimmen einfuegen - vor oder nach dem Takt (Index)
  public static edit_outcome insert_measure(music_score score, int measure, bool after) {
    if (measure < 0 || measure >= score.measures.Count)
      return edit_outcome.failed("Bitte zuerst einen Takt auswählen.");
    // The new bar takes the time signature of the chosen bar, in both directions.
    var sig = score.measures[measure].time;
    foreach (var part in score.parts) {
      var bar = part.measures[measure].element;
      var made = xml.element("measure", "");
      // Whole-bar length in divisions is beats * 4 / beat_type * divisions. E.g. 3/4 with 2
      // divisions per quarter gives 6, and 6/8 with 1 gives 3. Rounding covers signatures that do
      // not divide evenly.
      var rest = whole_rest(
        JsMath.round(sig.beats * 4d / sig.beat_type * note_writing.divisions_at(part, measure)),
        voice_of(part));
      made.append(rest);
      if (after) {
        // A tie from the last event of this bar into the next would now jump the empty bar, so
        // both ends are removed. The stop is matched by pitch, and without a matching stop only
        // the start goes.
        var next = measure + 1 < part.measures.Count ? part.measures[measure + 1].events.FirstOrDefault() : null;
        foreach (var head in (part.measures[measure].events.LastOrDefault()?.heads ?? new List<note_head>()))
          if (head.tie_start) {
            note_writing.remove_tie(head.element, "start");
            var by = next?.heads.Find(other => other.tie_stop && other.midi == head.midi);
            if (by != null) note_writing.remove_tie(by.element, "stop");
          }
        bar.after(made);
        // Only when the new bar becomes the last one does the closing line move onto it.
        if (measure == part.measures.Count - 1) move_final_barline(bar, made);
      } else {
        // Mirror case: ties reaching the first event of this bar from the previous one.
        var before = measure > 0 ? part.measures[measure - 1].events.LastOrDefault() : null;
        foreach (var head in (part.measures[measure].events.FirstOrDefault()?.heads ?? new List<note_head>()))
          if (head.tie_stop) {
            note_writing.remove_tie(head.element, "stop");
            var by = before?.heads.Find(other => other.tie_start && other.midi == head.midi);
            if (by != null) note_writing.remove_tie(by.element, "start");
          }
        // The new bar goes in front, so attributes and a left barline move to it and still open
        // the passage. Each is put before the rest, giving attributes, left barline, rest.
        var attrs = bar.child("attributes");
        if (attrs != null) made.insert_before(attrs, rest);
        var left = left_barline(bar);
        if (left != null) made.insert_before(left, rest);
        if (bar.attribute("number") != null) made.set_attribute("number", bar.attribute("number"));
        bar.before(made);
      }
      renumber(part.element);
    }
    return edit_outcome.made(null, "Leerer Takt eingefügt (in allen Stimmen).");
  }

  //! Setzt eine Anweisung das Tempo?
  private static bool sets_tempo(xml_element inside) {
    return inside.name == "direction"
      && (inside.query("metronome") != null || inside.query("sound[tempo]") != null);
  }

  //! Einen Takt entfernen: Taktangaben, Tempo und linke Taktlinie gehen an den naechsten Takt,
  //! Haltebögen, Bögen und Gabeln über die Grenze werden gelöst - Taktzahlen passen sich an.
  public static edit_outcome delete_measure(music_score score, int measure) {
    if (score.measures.Count < 2) return edit_outcome.failed("Der letzte Takt eines Stücks lässt sich nicht entfernen.");
    if (measure < 0 || measure >= score.measures.Count) return edit_outcome.failed("Bitte zuerst einen Takt auswählen.");
    foreach (var part in score.parts) {
      var here = part.measures[measure];
      var bar = here.element;
      var before = measure > 0 ? part.measures[measure - 1] : null;
      var after = measure + 1 < part.measures.Count ? part.measures[measure + 1] : null;
      // The notes of the deleted bar go with it, so only the tie ends left in the neighbours need
      // cutting.
      foreach (var head in (before?.events.LastOrDefault()?.heads ?? new List<note_head>()))
        if (head.tie_start) note_writing.remove_tie(head.element, "start");
      foreach (var head in (after?.events.FirstOrDefault()?.heads ?? new List<note_head>()))
        if (head.tie_stop) note_writing.remove_tie(head.element, "stop");
      // A slur with both ends in the bar disappears with it. One with exactly one end inside would
      // be left half, so both ends are removed.
      foreach (var span in part.slurs)
        if (here.events.Contains(span.first) != here.events.Contains(span.last))
          note_edits.remove_slur(span.first, span.last);
      // Same rule for wedges, judged by bar index.
      foreach (var span in part.wedges)
        if ((span.first_measure == measure) != (span.last_measure == measure)) {
          mark_edits.remove_direction_mark(span.first_element);
          mark_edits.remove_direction_mark(span.last_element);
        }
      if (after != null) {
        // Clef, key and time changes, tempo marks and a left barline (start repeat, volta start)
        // must outlive the bar. The left barline only moves if the next bar has none of its own.
        var carried = bar.elements.Where(
          inside => inside.name == "attributes" || sets_tempo(inside)
                    || (inside == left_barline(bar) && left_barline(after.element) == null)).ToList();
        // Prepending one by one would turn the order round, so the list is reversed first.
        // [attributes, tempo] ends up at the front of the next bar in that same order.
        carried.Reverse();
        foreach (var inside in carried) after.element.prepend(inside);
      }
      if (before != null) {
        var line = right_barline(bar);
        // Only a repeat, or the closing line of a deleted last bar, goes to the previous bar, and
        // only if that bar has no right barline yet. Other right barlines vanish with the bar.
        if (line != null && right_barline(before.element) == null
            && (line.child("repeat") != null || after == null))
          before.element.append(line);
      }
      bar.remove();
      renumber(part.element);
    }
    return edit_outcome.made(null, "Takt entfernt (in allen Stimmen).");
  }

  //! Taktlinie links oder rechts eines Taktes holen - anlegen wenn sie fehlt und gesetzt wird
  private static xml_element barline_of(xml_element bar, string location, bool create) {
    var line = location == "left" ? left_barline(bar) : right_barline(bar);
    if (line != null || !create) return line;
    line = xml.element("barline", "");
    line.set_attribute("location", location);
    // A left line has to follow any <print> and <attributes>, so it goes before the first other
    // child.
    bar.insert_before(line, location == "left"
      ? bar.elements.Find(inside => inside.name != "print" && inside.name != "attributes") : null);
    return line;
  }

  //! Ein Kind (repeat, bar-style, ending) auf die richtige Stelle in der Taktlinie legen
  //! oder - wenn entry null ist - herausnehmen.
  private static void set_barline_entry(xml_element line, string tag, xml_element entry) {
    if (line == null) return;
    // Copy first, because children are removed while the loop runs.
    foreach (var child in new List<xml_element>(line.children(tag))) child.remove();
    // barline_order keeps the children in the order listed at the top.
    if (entry != null) note_writing.place_by(barline_order, line, entry);
    if (line.first_element == null) line.remove();     // nichts mehr drin: die Linie auch selber nicht
  }

  //! Ein Attribut setzen und das Element weiterreichen
  private static xml_element with_attribute(xml_element made, string name, string value) {
    made.set_attribute(name, value);
    return made;
  }

  //! Ein Wiederholungszeichen setzen oder loesen - am Anfang des Taktes (vorwaerts) oder
  //! am Ende (rueckwaerts). Am letzten Takt bleibt der Schlussstrich stehen.
  public static edit_outcome set_repeat(music_score score, int measure, bool start, bool on) {
    if (measure < 0 || measure >= score.measures.Count) return edit_outcome.failed("Bitte zuerst einen Takt auswählen.");
    // On the last bar, removing a backward repeat still leaves a light-heavy closing line.
    var last = measure == score.measures.Count - 1;
    foreach (var part in score.parts) {
      var line = barline_of(part.measures[measure].element, start ? "left" : "right", on);
      set_barline_entry(line, "repeat", on
        ? with_attribute(xml.element("repeat", ""), "direction", start ? "forward" : "backward") : null);
      // The line is null when there was nothing to clear, and has no parent once it lost its last
      // child. Either way there is nothing more to do.
      if (line?.parent != null) {
        if (start) set_barline_entry(line, "bar-style", on ? xml.element("bar-style", "heavy-light") : null);
        else {
          set_barline_entry(line, "bar-style", on || last ? xml.element("bar-style", "light-heavy") : null);
          if (line.parent != null) {
            var bracket = line.child("ending");
            // A bracket over a repeat end is closed; without the repeat it stays open.
            if (bracket != null) bracket.set_attribute("type", on ? "stop" : "discontinue");
          }
        }
      }
    }
    return edit_outcome.made(null, !on ? "Wiederholungszeichen entfernt."
      : $"{(start ? "Wiederholung beginnt" : "Wiederholung endet")} in Takt {measure + 1}.");
  }

  //! Nach einem Takt einen Schlussstrich setzen oder loesen (rechte Taktlinie)
  public static edit_outcome set_final(music_score score, int measure, bool on) {
    if (measure < 0 || measure >= score.measures.Count) return edit_outcome.failed("Bitte zuerst einen Takt auswählen.");
    foreach (var part in score.parts) {
      var line = barline_of(part.measures[measure].element, "right", on);
      // Lines with a repeat are left alone, since the repeat already carries its own style.
      if (line != null && line.child("repeat") == null) set_barline_entry(line, "bar-style",
        on ? xml.element("bar-style", "light-heavy") : null);
    }
    return edit_outcome.made(null, on ? $"Schlussstrich nach Takt {measure + 1}." : "Schlussstrich entfernt.");
  }

  //! Einen Doppelstrich an der rechten Taktlinie setzen oder loesen. Ist ein
  //! Wiederholungszeichen im Weg, bleibt es unangetastet.
  public static edit_outcome set_double(music_score score, int measure, bool on) {
    if (measure < 0 || measure >= score.measures.Count) return edit_outcome.failed("Bitte zuerst einen Takt auswählen.");
    // The check uses the shared bar summary, so it holds for all parts.
    if (on && (score.measures[measure].repeat_end || score.measures[measure].final))
      return edit_outcome.failed("Nach diesem Takt steht schon ein Wiederholungszeichen oder der Schlussstrich.");
    foreach (var part in score.parts) {
      var line = barline_of(part.measures[measure].element, "right", on);
      if (line == null || line.child("repeat") != null) continue;
      if (!on) {
        var style = line.child("bar-style");
        // Clearing only takes away a double barline; a closing or other style stays.
        if (style == null || loose.trimmed(style.text) != "light-light") continue;
      }
      set_barline_entry(line, "bar-style", on ? xml.element("bar-style", "light-light") : null);
    }
    return edit_outcome.made(null, on ? $"Doppelstrich nach Takt {measure + 1}." : "Doppelstrich entfernt.");
  }

  //! Eine Volta-Klammer (<ending>) mit Nummer und Art (start, stop, discontinue)
  private static xml_element ending(string label, string type) {
    return with_attribute(with_attribute(xml.element("ending", ""), "number", label), "type", type);
  }

  //! Eine Volta setzen (Takt steht unter Klammer number) oder loesen (number ist 0) - alle
  //! Volten werden hier neu gesetzt; Takte mit derselben Nummer in einer Folge gehoeren zusammen.
  public static edit_outcome set_volta(music_score score, int measure, int number) {
    if (measure < 0 || measure >= score.measures.Count) return edit_outcome.failed("Bitte zuerst einen Takt auswählen.");
    // Each bar keeps only the first number of its bracket, 0 for none. Every bracket is then
    // rebuilt from this list in all parts.
    var wanted = score.measures.Select(shared => shared.volta != null && shared.volta.numbers.Count > 0
      ? shared.volta.numbers[0] : 0).ToList();
    wanted[measure] = number;
    foreach (var part in score.parts) {
      var bars = part.measures.Select(found => found.element).ToList();
      // All existing endings go first, so a bracket that was split or shortened leaves no stray
      // start or stop behind.
      foreach (var bar in bars)
        foreach (var line in new List<xml_element>(bar.children("barline"))) set_barline_entry(line, "ending", null);
      for (var at = 0; at < bars.Count; at++) {
        if (at >= wanted.Count || wanted[at] == 0) continue;
        int stop = at;
        // A run of bars with the same number stays one bracket until a bar whose right barline
        // holds a repeat, which closes it. E.g. wanted 1,1,2,2 with a backward repeat after the
        // second bar gives bracket 1 over bars 1-2 and bracket 2 over bars 3-4.
        while (stop + 1 < bars.Count && stop + 1 < wanted.Count && wanted[stop + 1] == wanted[at]
               && (right_barline(bars[stop])?.query("repeat") == null)) stop++;
        set_barline_entry(barline_of(bars[at], "left", true), "ending", ending($"{wanted[at]}", "start"));
        var end = barline_of(bars[stop], "right", true);
        set_barline_entry(end, "ending", ending($"{wanted[at]}",
          end.child("repeat") != null ? "stop" : "discontinue"));
        // Skip past the run so its bars do not start a bracket again.
        at = stop;
      }
    }
    return edit_outcome.made(null, number != 0
      ? $"Takt {measure + 1} steht unter Klammer {number}." : "Klammer entfernt.");
  }

  //! Eine Anweisung, die das Spiel springen laesst (Wiederholung, da capo, Segno oder Coda)?
  public static bool is_jump(xml_element direction) {
    var sound = direction.child("sound");
    // A jump attribute on <sound>, a segno or coda symbol, or words that start like a jump (see
    // jump_said) each count.
    if (sound != null && jump_sounds.Any(name => sound.has_attribute(name))) return true;
    return direction.children("direction-type").SelectMany(
      type => type.elements).Any(
      inside => inside.name == "segno" || inside.name == "coda"
         || (inside.name == "words" && jump_said.test(loose.trimmed(inside.text))));
  }

  //! Ist die Anweisung am Anfang des Taktes zu Hause - Segno und Coda - oder am Ende?
  private static bool jump_at_start(xml_element direction) {
    var sound = direction.child("sound");
    // Only segno and coda belong at the start. Every other jump, "To Coda" included, belongs at
    // the end.
    return direction.query("direction-type > segno, direction-type > coda") != null
      || (sound != null && (sound.has_attribute("segno") || sound.has_attribute("coda")));
  }

  //! Einen Teil beginnen: die Buchstaben- oder Nummerngruppe ueber diesem Takt setzen
  //! (oder entfernen). Ein Buchstabe unterschiedet zum Beispiel Verse und Kehrreim.
  public static edit_outcome set_section(music_score score, int measure, string input) {
    if (measure < 0 || measure >= score.measures.Count)
      return edit_outcome.failed("Bitte zuerst einen Takt auswählen.");
    var letter = loose.trimmed(input);
    foreach (var part in score.parts)
      foreach (var rehearsal in part.measures[measure].element.query_all(
               "direction > direction-type > rehearsal"))
        if (!number.test(loose.trimmed(rehearsal.text))) mark_edits.remove_direction_mark(rehearsal);
    if (letter.Length > 0) {
      var bar = score.parts[0].measures[measure].element;
      var made = xml.element("rehearsal", letter);
      made.set_attribute("enclosure", "rectangle");
      // The new mark goes only into the first part, before its first note.
      bar.insert_before(mark_edits.direction(made, "above"), bar.child("note"));
    }
    return edit_outcome.made(null, letter.Length > 0
      ? $"Teil {letter} beginnt mit Takt {measure + 1}." : "Teil entfernt.");
  }

  //! Segno/Coda am Anfang und Markierung (D.C., D.S., To Coda, Fine ...) am Ende des Taktes holen
  public static (string, string) jumps_of(score_measure measure) {
    return (
      measure.segno ? "segno" : measure.coda ? "coda" : "",
      measure.jump != null ? measure.jump + measure.jump_to : measure.to_coda ? "tocoda" : measure.fine ? "fine" : "");
  }

  //! Einen Segno, eine Coda oder eine Sprungmarke (To Coda, D.C., D.S., Fine ...) am Anfang
  //! (side "start") oder am Ende (side "end") eines Taktes setzen - die bisherige Marke auf
  //! dieser Seite wird ersetzt, ein leerer Wert entfernt sie. Die Meldung nennt, was fuer den
  //! Sprung noch fehlt.
  public static edit_outcome set_jump(music_score score, int measure, string side, string value) {
    if (measure < 0 || measure >= score.measures.Count) return edit_outcome.failed("Bitte zuerst einen Takt auswählen.");
    // Only the keys of jump_signs are accepted, each on its own side.
    var sign = value.Length > 0 ? jump_signs.GetValueOrDefault(value) : null;
    if (value.Length > 0 && (sign == null || sign.side != side))
      return edit_outcome.failed("Dieses Zeichen gibt es an dieser Stelle nicht.");
    foreach (var part in score.parts) {
      var bar = part.measures[measure].element;
      // Old jump marks on this side go from every part, both as directions and as attributes of
      // bare <sound> elements. A <sound> left without attributes goes too.
      foreach (var direction in new List<xml_element>(bar.children("direction")))
        if (is_jump(direction) && jump_at_start(direction) == (side == "start")) direction.remove();
      foreach (var sound in new List<xml_element>(bar.children("sound")))
        foreach (var which in side == "start" ? new[] { "segno", "coda" }
                                              : new[] { "fine", "tocoda", "dacapo", "dalsegno" }) sound.remove_attribute(which);
      foreach (var sound in new List<xml_element>(bar.children("sound")))
        if (sound.attributes.Count == 0) sound.remove();
    }
    // An empty value only clears, so nothing is checked for missing partners.
    if (sign == null) return edit_outcome.made(null, "Zeichen entfernt.");
    var bar0 = score.parts[0].measures[measure].element;
    // Segno and coda get their symbol; everything else becomes italic words.
    var symbol = xml.element(sign.sign ?? "words", sign.words ?? "");
    if (sign.sign == null) symbol.set_attribute("font-style", "italic");
    var mark = mark_edits.direction(symbol, "above");
    var played = xml.element("sound", "");
    played.set_attribute(sign.sound, sign.value);
    mark.append(played);
    // A start mark goes before the first note, an end mark before the right barline.
    bar0.insert_before(mark, side == "start" ? bar0.child("note") : right_barline(bar0));
    // For this bar the chosen value replaces its side, so the checks below see the new mark. The
    // other side keeps what it had.
    var signs = score.measures.Select((other, at) => at != measure ? jumps_of(other)
      : side == "start" ? (value, jumps_of(other).Item2) : (jumps_of(other).Item1, value)).ToList();
    bool said(Func<string, bool> test) { return signs.Any(found => test(found.Item1) || test(found.Item2)); }
    var missing = new List<string>();
    // Every "ds..." key needs a segno somewhere.
    if (value.StartsWith("ds") && !said(said => said == "segno")) missing.Add("das Segno, zu dem gesprungen wird");
    // Only "dcfine" and "dsfine" need a Fine. "fine" itself is the partner, checked further down.
    if (value.EndsWith("fine") && value != "fine" && !said(said => said == "fine"))
      missing.Add("«Fine», wo das Stück dann endet");
    if (value == "dccoda" || value == "dscoda") {
      if (!said(said => said == "tocoda")) missing.Add("«To Coda», von wo es zur Coda geht");
      if (!said(said => said == "coda")) missing.Add("das Coda-Zeichen");
    }
    if (value == "tocoda") if (!said(said => said == "coda")) missing.Add("das Coda-Zeichen, zu dem gesprungen wird");
    if (value == "tocoda" || value == "coda")
      if (!said(said => said == "dccoda" || said == "dscoda")) missing.Add("ein «D.C. al Coda» oder «D.S. al Coda»");
    if (value == "fine") if (!said(said => said.StartsWith("dc") || said.StartsWith("ds")))
      missing.Add("ein «D.C.» oder «D.S.», nach dem das Stück hier endet");
    if (value == "segno") if (!said(said => said.StartsWith("ds")))
      missing.Add("ein «D.S.», das hierher springt");
    return edit_outcome.made(null, $"{sign.name} {(side == "start" ? "am Anfang" : "am Ende")} von Takt {measure + 1}."
      + (missing.Count > 0 ? " Es fehlt noch: " + string.Join("; ", missing) + "." : ""));
  }

  //! Klangangaben (<sound>), die das Spiel springen lassen
  private static readonly string[] jump_sounds =
    { "segno", "coda", "fine", "tocoda", "dacapo", "dalsegno" };

  //! Worte, die das Spiel springen lassen (Punkte wahlweise, ohne Beachtung von Gross/Klein)
  private static readonly RegExp jump_said = new RegExp(
    @"^(d\.?\s?c\.?|da capo|d\.?\s?s\.?|dal segno|fine\.?$|to coda|al coda)", "i");

  //! Eine Zahl für eine Buchstaben- oder Nummerngruppe
  private static readonly RegExp number = new RegExp(@"^\d+$", "");

  //! Die Springzeichen, die der Dialog anbietet. Segno und Coda gelten als Anfang des
  //! Taktes, die Fortsetzungen als Ende.
  private static readonly Dictionary<string, jump_sign> jump_signs =
    new Dictionary<string, jump_sign> {
      { "segno", new jump_sign("start", "segno", null, "segno", "segno", "Segno") },
      { "coda", new jump_sign("start", "coda", null, "coda", "coda", "Coda-Zeichen") },
      { "fine", new jump_sign("end", null, "Fine", "fine", "yes", "Fine") },
      { "tocoda", new jump_sign("end", null, "To Coda", "tocoda", "coda", "To Coda") },
      { "dc", new jump_sign("end", null, "D.C.", "dacapo", "yes", "D.C.") },
      { "dcfine", new jump_sign("end", null, "D.C. al Fine", "dacapo", "yes", "D.C. al Fine") },
      { "dccoda", new jump_sign("end", null, "D.C. al Coda", "dacapo", "yes", "D.C. al Coda") },
      { "ds", new jump_sign("end", null, "D.S.", "dalsegno", "segno", "D.S.") },
      { "dsfine", new jump_sign("end", null, "D.S. al Fine", "dalsegno", "segno", "D.S. al Fine") },
      { "dscoda", new jump_sign("end", null, "D.S. al Coda", "dalsegno", "segno", "D.S. al Coda") },
    };
}
}
