/*
 * Plain settable record of a path, a length and a ticks value.
 */
using System.IO;

namespace ZenteVel
{
    public sealed class SourceFileStamp
    {
        public string Path { get; set; }
        public long Length { get; set; }
        public long ModifiedTicks { get; set; }
    }
}
