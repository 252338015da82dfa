namespace StimmigServer
{
    /// <summary>What may be kept as a tutorial video or as its picture, and how it is kept.</summary>
    internal static class video_file
    {
        /// <summary>Told when the video asked for does not exist.</summary>
        public const string missing = "Dieses Video gibt es nicht.";

        /// <summary>Told when the picture is not a JPEG.</summary>
        public const string no_poster = "Das Vorschaubild muss ein JPEG sein.";

        /// <summary>
        /// Told when the bytes are neither MP4 nor WebM.
        /// </summary>
        public const string unknown = "Das Video muss eine MP4- oder WebM-Datei sein.";

        /// <summary>What kind of video these bytes are, decided from what they are rather than what they were called.</summary>
        public static string? kind_of(ReadOnlySpan<byte> first)
        {
            // MP4 and the other ISO base media format files keep "ftyp" at bytes four to seven.
            if (first.Length >= 12 && first[4] == 'f' && first[5] == 't' && first[6] == 'y' && first[7] == 'p') return "mp4";
            // Matroska gives WebM the same opening as every other Matroska file: what gives it away is "webm" further on.
            if (first.Length >= 4 && first[0] == 0x1A && first[1] == 0x45 && first[2] == 0xDF && first[3] == 0xA3
                && first.IndexOf("webm"u8) > 0) return "webm";
            // Fewer than twelve bytes are never taken as MP4, even with "ftyp" in place.
            return null;
        }

        /// <summary>The content type a kept file is served with, going by its ending.</summary>
        public static string type_of(string file) =>
            file.EndsWith(".mp4", StringComparison.Ordinal) ? "video/mp4"
            : file.EndsWith(".webm", StringComparison.Ordinal) ? "video/webm" : "image/jpeg";
    }
}
