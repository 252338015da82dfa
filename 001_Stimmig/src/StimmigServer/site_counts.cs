using Stimmig;

namespace StimmigServer
{
    /// <summary>
    /// Counts what happens on the site: whole downloads, browsings, videos started and videos finished.
    /// Everything counted is daily except the grand total.
    /// No device, person or place is recorded behind a count.
    /// </summary>
    internal sealed class site_counts : IDisposable
    {
        /// <summary>How many past days are kept.</summary>
        public const int kept_days = 400;

        // A count is done on every download, visit and finished tutorial,
        // so nothing here waits for the disk.
        private readonly object gate = new();
        /// <summary>
        /// Keyed by day as "yyyy-MM-dd", so ordinal order of the keys is date order, which the
        /// pruning in flush relies on.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, int>> days =
            new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> totals = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> titles = new(StringComparer.Ordinal);

        private readonly string data;
        private readonly Func<DateTimeOffset> now;
        private readonly TimeZoneInfo zone;
        /// <summary>
        /// The day counting began. It is today unless the file read at start gives an earlier one,
        /// and it labels the overall totals.
        /// </summary>
        private string since;
        private bool changed;
        private Timer? writing;

        /// <summary>The file the counters are kept in.</summary>
        public string file => Path.Combine(data, "stats.json");

        /// <summary>Told about what cannot be done, such as the disk being full.</summary>
        public Action<string>? noted { get; set; }

        /// <summary>
        /// Reads what the file holds at once. The clock and the zone can be given, so days can be
        /// set for tests.
        /// </summary>
        public site_counts(string data, Func<DateTimeOffset>? now = null,
            TimeZoneInfo? zone = null, Action<string>? noted = null)
        {
            this.data = data;
            this.now = now ?? (() => DateTimeOffset.UtcNow);
            this.zone = zone ?? zurich();
            this.noted = noted;
            // Set before reading, so with no file or a broken one the counting begins today.
            since = today();
            read();
        }

        /// <summary>Switzerland's own time, wherever the server happens to stand.</summary>
        public static TimeZoneInfo zurich()
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById("Europe/Zurich"); }
            catch (Exception error) when (error is TimeZoneNotFoundException or InvalidTimeZoneException)
            {
                return TimeZoneInfo.Local;    // No Swiss clock to be had.
            }
        }

        /// <summary>
        /// The day turns over at Zurich's midnight, not UTC's. At 22:30 UTC in summer it is already
        /// 00:30 in Zurich, so a count then goes to the next day.
        /// </summary>
        private string day_of(DateTimeOffset moment) =>
            TimeZoneInfo.ConvertTime(moment, zone).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Today's date, in Switzerland's own time.</summary>
        public string today() => day_of(now());

        /// <summary>
        /// The day that lies back days before day. With back 0 it is the same day.
        /// </summary>
        private static string before(string day, int back)
        {
            var date = DateOnly.ParseExact(day, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            return date.AddDays(-back).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// All or nothing: a file that cannot be read, or has any value of the wrong kind, leaves
        /// every counter as it was.
        /// </summary>
        private void read()
        {
            if (!File.Exists(file)) return;
            try
            {
                var record = json.as_record(json.parse(File.ReadAllText(file)), "stats.json");
                var start = json.as_text(record.member("since"), "since");
                var overall = counts(json.as_record(record.member("totals"), "totals"));
                var per_day = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
                var every = json.as_record(record.member("days"), "days");
                for (int at = 0; at < every.names.Count; at++)
                    per_day[every.names[at]] = counts(json.as_record(every.items[at], "a day"));
                // Comes later than the counters, and is left out in older files.
                var titled = json.as_maybe_record(record.member("titles"), "titles");
                var named = titled != null ? json.as_texts(titled, "titles") : new Dictionary<string, string>();
                // Only once everything has been read, so a corrupt file changes nothing at all.
                since = start;
                foreach (var (name, count) in overall) totals[name] = count;
                foreach (var (day, count) in per_day) days[day] = count;
                foreach (var (id, title) in named) titles[id] = title;
            }
            catch (Exception error) when (error is FormatException or IOException or UnauthorizedAccessException)
            {
                noted?.Invoke(file + " cannot be read (" + error.Message + "); it is kept as stats.json.broken, and counting starts again.");
                // Kept under another name so the next write does not destroy the unreadable copy.
                disk.insisting(() => File.Move(file, file + ".broken", overwrite: true));
            }
        }

        private static Dictionary<string, int> counts(json_value record)
        {
            var result = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int at = 0; at < record.names.Count; at++)
                result[record.names[at]] = json.as_whole(record.items[at], record.names[at]);
            return result;
        }

        /// <summary>One more of a thing counted, under today's date and overall.</summary>
        public void count(string name, string? video = null, string? title = null)
        {
            lock (gate)
            {
                var day = today();
                if (!days.TryGetValue(day, out var counted))
                    days[day] = counted = new Dictionary<string, int>(StringComparer.Ordinal);
                counted[name] = counted.GetValueOrDefault(name) + 1;
                totals[name] = totals.GetValueOrDefault(name) + 1;
                // Only remembered with both an id and a title. A later title for the same id
                // replaces the earlier one.
                if (video != null && title != null) titles[video] = title;
                changed = true;
            }
        }

        /// <summary>Writes the counters to disk when there is anything not yet written. Never leaves a half-written file.</summary>
        public void flush()
        {
            json_value numbers(Dictionary<string, int> counted)
            {
                var result = json.record();
                foreach (var (name, count) in counted.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                    result.set(name, json.number(count));
                return result;
            }

            string oldest;
            lock (gate)
            {
                // Nothing has been counted since the last successful write, so the disk is left
                // alone.
                if (!changed) return;

                // kept_days - 1 back, so today plus the 399 days before it make the 400 kept days.
                oldest = before(today(), kept_days - 1);
                // Copied to a list first, because removing from the dictionary while going through
                // its keys throws.
                foreach (var day in days.Keys.Where(date => string.CompareOrdinal(date, oldest) < 0).ToList()) days.Remove(day);

                var per_day = json.record();
                foreach (var (day, counted) in days.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                    per_day.set(day, numbers(counted));
                var document = json.record().set("since", json.text(since)).set("totals", numbers(totals))
                    .set("days", per_day).set("titles", json.texts(titles));
                try
                {
                    Directory.CreateDirectory(data);
                    // Its own name, so a leftover never pretends to be the counters.
                    var temporary = file + ".tmp";
                    // Written whole under the temporary name first, so stats.json only ever
                    // changes by one move.
                    disk.held(temporary, as_file.GetBytes(json.write(document, true)));
                    disk.insisting(() => File.Move(temporary, file, overwrite: true));
                    // Only after the move has worked. If it fails, changed stays set and the next
                    // flush tries again.
                    changed = false;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    noted?.Invoke(file + " cannot be written (" + error.Message + "); the counters are written again later.");
                }
            }
        }

        private static readonly System.Text.Encoding as_file = new System.Text.UTF8Encoding(false);

        /// <summary>Writes the counters every so often, in the background, without holding anything up meanwhile.</summary>
        public void keep_writing(TimeSpan every) =>
            writing = new Timer(_ => flush(), null, every, every);

        /// <summary>
        /// The timer is stopped before the last flush, so that flush cannot run at the same time as
        /// a timed one.
        /// </summary>
        public void Dispose()
        {
            var stopping = writing;
            if (stopping != null)
            {
                using (var waited = new ManualResetEvent(false))
                {
                    // The wait cannot be cut short, so the only way to be sure it has finished is for it to say so.
                    if (stopping.Dispose(waited)) waited.WaitOne(TimeSpan.FromSeconds(10));
                    writing = null;
                }
            }
            flush();          // Nothing in progress is left behind when the server stops.
        }

        /// <summary>What everyone can be shown: the tutorial, and, under it, any counted on but gone by.</summary>
        public site_statistics statistics(List<tutorial_video> videos)
        {
            lock (gate)
            {
                // The videos still offered are marked true. Ones that only the counters still
                // remember follow, marked false.
                var shown = videos.Select(video => new counted_video(video.id, video.title, true)).ToList();
                // The id is whatever follows the first colon of a "started:" or "finished:"
                // counter. Without a remembered title, the id stands in as its name.
                foreach (var id in totals.Keys.Where(name => name.StartsWith("started:", StringComparison.Ordinal) || name.StartsWith("finished:", StringComparison.Ordinal))
                    .Select(name => name[(name.IndexOf(':') + 1)..]).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)
                    .Where(id => shown.All(video => video.id != id)))
                    shown.Add(new counted_video(id, titles.GetValueOrDefault(id) ?? id, false));

                var ids = shown.Select(video => video.id).ToList();
                var now_day = today();
                // Thirty days, oldest first. At 0 it is 29 days back, and at 29 it is today.
                var oldest_first = Enumerable.Range(0, 30).Select(at => before(now_day, 29 - at)).ToList();
                // First the overall totals under since, then each of the thirty days, with 0 for a
                // day nothing was counted on.
                return new site_statistics(since, counter_names.day(since, name => totals.GetValueOrDefault(name), ids),
                    oldest_first.Select(date => counter_names.day(date, name => days.TryGetValue(date, out var counted) ? counted.GetValueOrDefault(name) : 0, ids)).ToList(),
                    shown);
            }
        }
    }
}
