namespace Lorbenia.Hardware;

using Lorbenia.Core.Pos;

/// <summary>Session parameters for <see cref="PwgRaster.ToEscPos"/>.</summary>
public sealed record RasterOptions(
    /// <summary>Print quality — 3 draft · 4 normal · 5 high: high dithers gray pages, draft uses a lighter ink threshold.</summary>
    int Quality = 4,
    /// <summary>Paper source — "manual" → don't cut.</summary>
    string Source = "main",
    /// <summary>Media type — "continuous" → no page gap and no cut.</summary>
    string MediaType = "stationery",
    /// <summary>Copies of the document.</summary>
    int Copies = 1)
{
    /// <summary>MediaType value of continuous paper.</summary>
    public const string ContinuousMedia = "continuous";

    /// <summary>Source value of the manual feed.</summary>
    public const string ManualSource = "manual";

    public const int Draft = 3, Normal = 4, High = 5;

    /// <summary>Continuous paper runs on: no gap, no cut.</summary>
    public bool Joined => MediaType == ContinuousMedia;

    /// <summary>No cut — continuous paper or the paper in the manual slot.</summary>
    public bool NoCut => Joined || Source == ManualSource;
}

/// <summary>Converts a CUPS raster (RaS2) job into an ESC/POS stream for the receipt printer. Pages of 1 bpp black
/// or 8 bpp gray are mapped onto the print head, blank rows at the top and bottom of each page are dropped, and
/// repeated pages are recognised as copies.</summary>
public static class PwgRaster
{
    /// <summary>Limit on the job's printed height in dot rows.</summary>
    public const int MaxRows = 40_000;

    /// <summary>Rows are sent as images of at most this many rows each.</summary>
    public const int BandRows = 256;

    /// <summary>The blank separating two documents on non-joined paper.</summary>
    public const int PageGapRows = 24;

    /// <summary>Size of the CUPS raster v2 page header.</summary>
    private const int HeaderSize = 1796;

    /// <summary>Upper bound on a page's width and height — a broken header must not allocate huge buffers.</summary>
    private const int MaxSide = 16384;

    /// <summary>Upper bound on the rows decoded across all pages of a job.</summary>
    private const int MaxDecodedRows = 200_000;

    /// <summary>No more than this many copies of one job.</summary>
    private const int MaxCopies = 999;

    // CUPS colour spaces (cups_cspace_t): 18 = sGray, 3 = K; ink thresholds for normal and draft quality.
    private const int Gray = 18, Black = 3, InkLimit = 128, DraftInkLimit = 96;

    /// <summary>Decodes a CUPS raster job into ESC/POS: the pages as images, separated by blank gaps, and a cut or a
    /// feed at the end. When cutting, every copy set is cut off on its own.</summary>
    public static byte[] ToEscPos(byte[] document, int paper, bool cut, RasterOptions? options = null)
    {
        // A missing options object means quality 4, the main source, stationery media and one
        // copy.
        options ??= new RasterOptions();
        int dots = EscPos.PrintDots(paper);
        if (dots == 0) throw new RasterException("no_raster");
        // Pages that are blank after trimming are dropped entirely, so a job of only blank pages
        // ends as "blank" rather than as an empty print.
        var pages = Pages(document, dots, options).Where(p => p.Count > 0).ToList();
        if (pages.Count == 0) throw new RasterException("blank");

        int copies = Math.Clamp(options.Copies, 1, MaxCopies);
        // The copy sets of the document, repeated for each requested copy.
        var sets = Enumerable.Repeat(CopySets(pages), copies).SelectMany(s => s).ToList();
        int gap = options.Joined ? 0 : PageGapRows;
        // Printed rows plus one gap between consecutive parts. The gaps dropped after a cut are
        // still counted, so this is an upper bound. For 3 sets of two 100-row pages with a 24-row
        // gap: 600 + 5 × 24 = 720.
        if (sets.Sum(set => set.Sum(p => (long)p.Count)) + (sets.Sum(set => (long)set.Count) - 1) * gap > MaxRows)
            throw new RasterException("too_long");
        bool doCut = cut && !options.NoCut;

        int widthBytes = dots / 8;
        var blank = new byte[widthBytes];
        var gapRows = Enumerable.Repeat(blank, gap).ToArray();
        var jobPrinter = new EscPos(paper).Init();                     // reset — the printer state outlives jobs
        var band = new List<byte[]>(BandRows);

        // A gap of blank rows goes between pages; when cutting, every set but the last ends in a cut
        // and the next one starts without a gap.
        bool first = true;
        for (int set = 0; set < sets.Count; set++)
        {
            foreach (var part in sets[set])
            {
                // The first part of the job, and the first part after each cut, start without a
                // leading gap.
                IEnumerable<byte[]> rows = first ? part : gapRows.Concat(part);
                foreach (var row in rows)
                {
                    band.Add(row);
                    // A band is sent once it is full. The remainder carries over, so a band can
                    // span a page boundary and its gap.
                    if (band.Count == BandRows) Flush(jobPrinter, band, widthBytes);
                }
                first = false;
            }

            if (doCut && set != sets.Count - 1)
            {
                // Everything before the cut must be sent first, or the cut would land above rows
                // still waiting in the band.
                Flush(jobPrinter, band, widthBytes);
                jobPrinter.Cut();
                first = true;
            }
        }

        Flush(jobPrinter, band, widthBytes);
        return (doCut ? jobPrinter.Cut() : jobPrinter.Feed(4)).Build();
    }

    /// <summary>Splits the pages by the shortest period that repeats through the whole document — pages that came
    /// as copies become one set each. Without such a repetition the whole document is one set.</summary>
    private static List<List<List<byte[]>>> CopySets(List<List<byte[]>> pages)
    {
        // Only periods that divide the page count are tried, and the whole count is never tried. A
        // A A gives period 1 (three sets), A B A B gives period 2, and A B A falls through to one
        // set.
        for (int period = 1; period < pages.Count; period++)
            if (pages.Count % period == 0 && Enumerable.Range(period, pages.Count - period)
                .All(i => Same(pages[i], pages[i - period])))
                return pages.Chunk(period).Select(c => c.ToList()).ToList();
        return [pages];
    }

    private static bool Same(List<byte[]> a, List<byte[]> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++) if (!a[i].AsSpan().SequenceEqual(b[i])) return false;
        return true;
    }

    /// <summary>Sends the collected 1-bit rows as one image and clears them — an empty band sends nothing.</summary>
    private static void Flush(EscPos output, List<byte[]> band, int widthBytes)
    {
        if (band.Count == 0) return;
        output.Raster(new ReceiptLogo(band.SelectMany(r => r).ToArray(), widthBytes, band.Count));
        band.Clear();
    }

    private static List<List<byte[]>> Pages(byte[] d, int dots, RasterOptions opt)
    {
        // Every job must begin with the 4-byte sync word; pages then start right after it.
        if (d.Length < 4 || d[0] != 'R' || d[1] != 'a' || d[2] != 'S' || d[3] != '2')
            throw new RasterException("not_raster");

        var pages = new List<List<byte[]>>();
        int at = 4, decoded = 0;
        var blank = new byte[dots / 8];
        while (at < d.Length)
        {
            // Each page starts with a full header; a truncated trailing header is corrupt, not
            // ignored.
            if (at + HeaderSize > d.Length) throw new RasterException("corrupt");
            int page = at;
            at += HeaderSize;

            int dpi = Word(d, page + 276);            // v2: HWResolution
            int width = Word(d, page + 372);
            int rows = Word(d, page + 376), bpp = Word(d, page + 388);
            int rowBytes = Word(d, page + 392), colorSpace = Word(d, page + 400);

            // A zero dpi would divide by zero in Map. The row size must match exactly, e.g. width
            // 576 needs 72 bytes at 1 bpp and 576 at 8 bpp. A page with 0 rows passes here and is
            // dropped later as empty.
            if (dpi == 0 || width == 0 || width > MaxSide || rows > MaxSide
                || (bpp != 1 && bpp != 8) || (colorSpace != Black && colorSpace != Gray)
                || rowBytes != (width * bpp + 7) / 8) throw new RasterException("unsupported");

            // Source rows are counted before trimming and across all pages, so a job can hit this
            // limit even if it prints few rows.
            decoded += rows;
            if (decoded > MaxDecodedRows) throw new RasterException("too_long");
            var map = Map(width, dpi, dots);
            var line = new byte[rowBytes];
            var pageRows = new List<byte[]>(rows);
            // Each page gets its own dither state, so error never carries from one page into the
            // next.
            var dither = opt.Quality == RasterOptions.High && bpp == 8 ? new Dither(dots) : null;
            int inkLimit = opt.Quality == RasterOptions.Draft ? DraftInkLimit : InkLimit;
            while (pageRows.Count < rows)
            {
                if (at >= d.Length) throw new RasterException("corrupt");
                // The repeat byte counts extra rows: 0 means one row and 255 means 256.
                int count = d[at++] + 1;              // runs of 1..256 rows
                // White is 255 in sGray and 0 in K; this is the value code 128 fills with.
                at = Line(d, at, line, colorSpace == Gray ? (byte)255 : (byte)0);
                if (dither != null)
                    for (int copy = 0; copy < count && pageRows.Count < rows; copy++)
                    {
                        // Dithering runs once per repeated row, because the error state differs on
                        // every row and copies of one source line can come out different.
                        var row = dither.Row(line, colorSpace != Gray, map);
                        pageRows.Add(row.All(b => b == 0) ? blank : row);
                    }
                else
                {
                    var ink = Ink(line, bpp, colorSpace, map, inkLimit);
                    // Repeated rows share one array, so a row list must never be modified in
                    // place.
                    if (ink.All(b => b == 0)) ink = blank;  // blank rows share one instance, so Trim can find them
                    for (int copy = 0; copy < count && pageRows.Count < rows; copy++) pageRows.Add(ink);
                }
            }

            pages.Add(Trim(pageRows, blank));
        }

        return pages;
    }

    /// <summary>Trims blank rows from the top and the bottom, recognising them as the shared blank instance.</summary>
    private static List<byte[]> Trim(List<byte[]> rows, byte[] blank)
    {
        // Only the shared blank instance counts as blank here, which is why both decode paths swap
        // all-zero rows for it.
        int first = rows.FindIndex(r => !ReferenceEquals(r, blank));
        if (first < 0) return [];
        int last = rows.FindLastIndex(r => !ReferenceEquals(r, blank));
        return rows.GetRange(first, last - first + 1);
    }

    /// <summary>Paper widths in mm with the dots of their print heads.</summary>
    public static readonly IReadOnlyList<RasterPaper> Papers =
        [new RasterPaper(58, 384, 500), new RasterPaper(76, 480, 800), new RasterPaper(80, 576, 400)];

    /// <summary>For each print-head dot the range of source pixels it takes. The page width in mm picks the nearest
    /// paper; within 3 mm of it the printable width is taken pixel for pixel and centered, otherwise the whole width
    /// is scaled down onto the head.</summary>
    private static (int From, int To)[] Map(int width, int dpi, int dots)
    {
        // For example, 640 px at 203 dpi is 80.08 mm, which picks the 80 mm paper. It is within 3
        // mm, so use is min(576, 640) = 576 and left is 32.
        double mm = width * 25.4 / dpi;
        var paper = Papers.MinBy(p => Math.Abs(p.Paper - mm))!;     // the nearest paper width decides; the list is never empty
        int use = Math.Abs(paper.Paper - mm) <= 3 ? Math.Min(paper.Dots, width) : width;
        int left = (width - use) / 2;
        // The offset only matters when the used width is narrower than the head; the scaled branch
        // never reads it.
        int offset = Math.Max(0, (dots - use) / 2);                 // first head dot when the used width is narrower than the head
        var map = new (int, int)[dots];
        // Scaling gives each dot at least one pixel; for example, 1152 pixels onto 576 dots is 2
        // pixels per dot. A (0, 0) range is empty and prints white.
        for (int n = 0; n < dots; n++)
            map[n] = use > dots
                ? (left + (int)((long)n * use / dots), left + (int)((long)(n + 1) * use / dots))
                : n >= offset && n - offset < use ? (left + n - offset, left + n - offset + 1) : (0, 0);
        return map;
    }

    /// <summary>Decodes one PackBits-compressed row into <paramref name="line"/>; code 128 fills the rest with white.
    /// Returns the position after the row.</summary>
    private static int Line(byte[] d, int at, byte[] line, byte white)
    {
        for (int pos = 0; pos < line.Length;)
        {
            if (at >= d.Length) throw new RasterException("corrupt");
            byte header = d[at++];
            if (header == 128) { Array.Fill(line, white, pos, line.Length - pos); return at; }  // 128 = the filler, the remainder is white
            // Headers 0–127 repeat the next byte header + 1 times (1–128). Headers 129–255 copy
            // 257 − header literal bytes, so 255 copies 2.
            int run = header < 128 ? header + 1 : 257 - header;
            if (pos + run > line.Length) throw new RasterException("corrupt");                     // a run must not overspill the row
            if (header < 128) { if (at >= d.Length) throw new RasterException("corrupt"); Array.Fill(line, d[at++], pos, run); }  // repetition of one value
            else { if (at + run > d.Length) throw new RasterException("corrupt"); Array.Copy(d, at, line, pos, run); at += run; }  // literal values
            pos += run;
        }

        return at;
    }

    /// <summary>The raster line as a 1-bit row (MSB first, 1 = ink) through the map — an output dot is inked when any
    /// of its source pixels is dark.</summary>
    private static byte[] Ink(byte[] line, int bits, int space, (int From, int To)[] map, int limit)
    {
        var blob = new byte[map.Length / 8];
        for (int n = 0; n < map.Length; n++)
            for (int x = map[n].From; x < map[n].To; x++)               // a job is 8bpp or 1bpp
            {
                bool dark = bits == 1
                    ? ((line[x / 8] >> (7 - x % 8)) & 1) == (space == Black ? 1 : 0)      // 1bpp: in K a set bit is ink, in gray a clear one
                    : (space == Black ? line[x] > 255 - limit : line[x] < limit);         // 8bpp: darker than the limit is ink
                // One dark pixel is enough, so thin lines survive downscaling; the remaining
                // pixels are not checked.
                if (dark) { blob[n / 8] |= (byte)(128 >> (n % 8)); break; }
            }

        return blob;
    }

    /// <summary>One big-endian u32 from the page header. Values above int.MaxValue are not ints →
    /// they pass through as int.MaxValue and die in the <see cref="MaxSide"/> / decode check instead of throwing here.</summary>
    private static int Word(byte[] d, int at)
    {
        uint value = ((uint)d[at] << 24) | ((uint)d[at + 1] << 16) | ((uint)d[at + 2] << 8) | d[at + 3];
        return value <= int.MaxValue ? (int)value : int.MaxValue;
    }

    /// <summary>8bpp gray → 1bpp with Atkinson error diffusion: 1/8 of the error each to the next two dots, the three
    /// dots below and the dot two rows down; the rest is dropped. Error state is three rows of dot buffers that rotate
    /// with each row.</summary>
    private sealed class Dither(int dots)
    {
        /// <summary>
        /// Two spare slots keep now[n + 2] and below[n + 1] in range at the last dot.
        /// </summary>
        private int[] now = new int[dots + 2], below = new int[dots + 2], after = new int[dots + 2];
        public byte[] Row(byte[] line, bool blackIsHigh, (int From, int To)[] map)
        {
            var blob = new byte[dots / 8];
            for (int n = 0; n < dots; n++)
            {
                // Accumulated error can push the level below 0 or above 255.
                int level = Level(line, blackIsHigh, map[n]) + now[n];
                bool ink = level < InkLimit;
                if (ink) blob[n / 8] |= (byte)(128 >> (n % 8));
                // Integer division truncates toward zero. Level 100 inks and passes +12; level 200
                // stays white and passes (200 − 255) / 8 = −6.
                int error = (level - (ink ? 0 : 255)) / 8;    // 1/8 to each of six neighbours
                now[n + 1] += error; now[n + 2] += error;
                if (n > 0) below[n - 1] += error;
                below[n] += error; below[n + 1] += error;
                after[n] += error;
            }

            (below, after, now) = (after, now, below);
            // After the rotation, the finished row's buffer becomes the row two down and must
            // start at zero.
            Array.Clear(after);
            return blob;
        }

        /// <summary>The brightness (0–255) of this print head's dot — the average over its source pixels; an empty
        /// range is white.</summary>
        private static int Level(byte[] line, bool blackIsHigh, (int From, int To) range)
        {
            if (range.To <= range.From) return 255;
            int level = 0;
            for (int x = range.From; x < range.To; x++)
                level += blackIsHigh ? 255 - line[x] : line[x];
            return level / (range.To - range.From);
        }
    }
}

/// <summary>A paper width in mm and the dots of its print head.</summary>
public sealed record RasterPaper(int Paper, int Dots, int Limit);

/// <summary>A raster that cannot be printed; the message is the reason code.</summary>
public sealed class RasterException(string reason) : Exception(reason);
