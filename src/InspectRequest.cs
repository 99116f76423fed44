namespace ZenteVel
{
    /// <summary>
    /// What the Inspect step needs: the source to open, whether hidden content is included,
    /// the cache directory, reply and journal paths, and whether to force the work or require a PDF.
    /// </summary>
    public sealed class InspectRequest
    {
        /// <summary>
        /// Plain holder with no checks: strings start null and flags false until a caller sets
        /// them.
        /// </summary>
        public string Source { get; set; }
        public bool IncludeHidden { get; set; }
        public string CacheDirectory { get; set; }
        public string Reply { get; set; }
        public string Journal { get; set; }
        public bool Force { get; set; }
        public bool RequirePdf { get; set; }
    }
}
