using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MayBE.CleanLogLib;
using Xunit;

public class CleanLogFileTests {
    static readonly DateTime T0 = new DateTime(2006, 12, 12, 17, 20, 0);

    // A log line stamped `seconds` after T0.
    static string Line(int seconds, string text) {
        DateTime t = T0.AddSeconds(seconds);
        // The stamp is a ten-digit number in parentheses, then the time in brackets. "(" plus ten
        // digits plus ")" is 12 characters, so Substring(12) gives the line as it is written back.
        return "(" + (1165944000 + seconds) + ")[" + t.ToString("ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture) + "] " + text;
    }

    // Runs a pass over the log as a caller does, and gives Process's count and the lines written.
    static (int count, string[] lines) Run(IEnumerable<string> log, int begin, int end, Action<CleanLogFile> setup) {
        string input = Path.GetTempFileName(), output = Path.GetTempFileName();
        File.WriteAllLines(input, log);
        CleanLogFile clf = new CleanLogFile(input, output, T0.AddSeconds(begin), T0.AddSeconds(end));
        setup(clf);
        int count = clf.Process();
        clf.Close();
        string[] lines = File.ReadAllLines(output);
        File.Delete(input);
        File.Delete(output);
        return (count, lines);
    }

    [Fact]
    public void CleansLinesInRangeAndStopsAfterEnd() {
        string[] log = {
            Line(0, @"\aPC -1 Bob:Bob\/a says to the guild, ""too early"""),
            Line(10, @"\aPC -1 Bob:Bob\/a says to the guild, ""hi"""),
            "no stamp says to the guild",
            Line(20, @"\#FF0000Ann bought \aITEM 1 2:Rusty Sword\/a for 5 silver.\/c"),
            Line(30, @"\aNPC 7 Gnoll:Gnoll\/a says, ""grr"""),
            Line(40, @"You say to the guild, ""too late"""),
            Line(15, @"You say to the guild, ""after the end line"""),
        };
        Action<CleanLogFile> setup = c => c.AddType(CleanLogFile.LineType.Guild | CleanLogFile.LineType.Sale | CleanLogFile.LineType.NPC);
        var (count, lines) = Run(log, 10, 30, setup);
        // Only the lines at 10, 20 and 30 count, since both ends of the range are inclusive. The
        // unstamped line is dropped, and the line at 40 ends the pass, so the later line stamped
        // 15 is never written.
        Assert.Equal(3, count);
        Assert.Equal(new[] {
            @"[Tue Dec 12 17:20:10 2006] Bob says to the guild, ""hi""",
            @"[Tue Dec 12 17:20:20 2006] Ann bought Rusty Sword for 5 silver.",
            @"[Tue Dec 12 17:20:30 2006] Gnoll says, ""grr""",
        }, lines);
        // The English timestamps read the same under a culture with other names and calendar.
        CultureInfo culture = CultureInfo.CurrentCulture;
        // th-TH has other day and month names and a Buddhist-era year, so this catches any
        // timestamp parsed or written with the current culture.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try {
            Assert.Equal(lines, Run(log, 10, 30, setup).lines);
        } finally {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void KeepsOnlyWantedTypesAndTheWhoRaidBlockWhole() {
        string[] log = {
            Line(1, @"You say to the guild, ""g"""),
            Line(2, @"You say, ""s"""),
            Line(3, "/whoraid search results"),
            Line(3, "[70 Warlock] Bob (Human)"),
            Line(3, "1 players found"),
            Line(4, "Bob has joined the raid."),
        };
        var whoraid = Run(log, 0, 10, c => c.AddType(CleanLogFile.LineType.WhoRaid));
        // All three lines of the block stamped at 3 are kept whole, even the ones that don't name
        // the raid.
        Assert.Equal(new[] { log[2], log[3], log[4] }.Select(l => l.Substring(12)), whoraid.lines);
        CleanLogFile.LineType types = 0;
        // The two AddType calls must OR into Types, not replace it.
        var other = Run(log, 0, 10, c => { c.AddType(CleanLogFile.LineType.Other); c.AddType(CleanLogFile.LineType.Say); types = c.Types; });
        Assert.Equal(CleanLogFile.LineType.Other | CleanLogFile.LineType.Say, types);
        // "You say to the guild" is a Guild line, not Say, so it is left out. The raid-join line
        // falls under Other.
        Assert.Equal(new[] { log[1], log[5] }.Select(l => l.Substring(12)), other.lines);
    }

    /// <summary>
    /// A null readBack skips the Keywords check. Commas and doubled spaces collapse into single
    /// spaces. Exact search is case-sensitive. Blank keywords read back empty and match every
    /// wanted line.
    /// </summary>
    [Theory]
    [InlineData(CleanLogFile.SearchTypes.SearchAny, "zed guild", null, 1, 2)]
    [InlineData(CleanLogFile.SearchTypes.SearchAll, "bob, guild", "bob guild", 1, 2)]
    [InlineData(CleanLogFile.SearchTypes.SearchAll, "bob  hello", "bob hello", 1)]
    [InlineData(CleanLogFile.SearchTypes.SearchExact, "hello guild", null, 1)]
    [InlineData(CleanLogFile.SearchTypes.SearchExact, "Hello guild", null)]
    [InlineData(CleanLogFile.SearchTypes.SearchRegex, @"h\w+o  guild", null, 1)]
    [InlineData(CleanLogFile.SearchTypes.SearchAny, "  ", "", 0, 1, 2)]
    public void SearchesForKeywords(CleanLogFile.SearchTypes type, string keywords, string readBack, params int[] expected) {
        string[] log = {
            Line(0, @"You say, ""nothing here"""),
            Line(1, @"\aPC -1 Bob:Bob\/a says to the guild, ""hello guild"""),
            Line(2, "Guildmate: Bob has logged in."),
        };
        string[] cleaned = {
            @"[Tue Dec 12 17:20:00 2006] You say, ""nothing here""",
            @"[Tue Dec 12 17:20:01 2006] Bob says to the guild, ""hello guild""",
            "[Tue Dec 12 17:20:02 2006] Guildmate: Bob has logged in.",
        };
        string words = null;
        var result = Run(log, 0, 10, c => {
            c.AddType(CleanLogFile.LineType.Guild | CleanLogFile.LineType.Say);
            c.SearchType = type;
            c.Keywords = keywords;
            words = c.Keywords;
        });
        if (readBack != null) Assert.Equal(readBack, words);
        Assert.Equal(expected.Select(i => cleaned[i]), result.lines);
    }

    // A generated log of `count` lines, `perSecond` lines to a second, with a line without a stamp
    // here and there.
    static List<string> Generated(int count, int perSecond) {
        var log = new List<string>();
        for (int i = 0; i < count; i++) {
            // With 4000 lines this puts 42 unstamped lines among the stamped ones.
            if (i % 97 == 5) log.Add("a line without a stamp");
            log.Add(Line(i / perSecond, "You say, \"" + new string('x', i * 7 % 121) + "\""));
        }
        return log;
    }

    [Theory]
    [InlineData(5, 1, 2, 10)]
    [InlineData(4000, 10, 150, 250)]
    public void StartsLateAndWritesWhatAReadFromTheTopKeeps(int count, int perSecond, int begin, int end) {
        List<string> log = Generated(count, perSecond);
        // With 4000 lines at 10 a second, seconds 150 to 250 keep 101 × 10 = 1010 lines.
        var expected = log.Where(l => l.StartsWith("(") && int.Parse(l.Substring(1, 10)) - 1165944000 is var s && s >= begin && s <= end)
                          .Select(l => l.Substring(12)).ToList();
        var result = Run(log, begin, end, c => c.AddType(CleanLogFile.LineType.Say));
        Assert.Equal(expected, result.lines);
        Assert.Equal(expected.Count, result.count);
    }

    [Fact]
    public void ReadsStandardInputAndWritesStandardOutput() {
        TextReader stdin = Console.In;
        TextWriter stdout = Console.Out;
        StringWriter written = new StringWriter();
        try {
            Console.SetIn(new StringReader(Line(1, "You say, \"hi\"") + "\n" + Line(2, "You shout, \"HI\"") + "\n"));
            Console.SetOut(written);
            // Null paths read from Console.In and write to Console.Out.
            CleanLogFile clf = new CleanLogFile(null, null, T0, T0.AddSeconds(10));
            clf.AddType(CleanLogFile.LineType.Say);
            Assert.Equal(1, clf.Process());
            clf.Close();
        } finally {
            Console.SetIn(stdin);
            Console.SetOut(stdout);
        }
        Assert.Equal("[Tue Dec 12 17:20:01 2006] You say, \"hi\"" + Environment.NewLine, written.ToString());
    }

    [Fact]
    public async Task ProgressClimbsAndAbortStopsTheProcess() {
        string input = Path.GetTempFileName(), output = Path.GetTempFileName();
        // 300000 lines keep the pass running long enough for Progress to be seen midway.
        File.WriteAllLines(input, Generated(300000, 10));
        CleanLogFile clf = new CleanLogFile(input, output, T0, T0.AddDays(1));
        clf.AddType(CleanLogFile.LineType.Say);
        Task<int> pass = Task.Run(clf.Process);
        float first;
        while ((first = clf.Progress) <= 0f || first >= 1f) Assert.False(pass.IsCompleted);
        while (clf.Progress <= first) Assert.False(pass.IsCompleted);
        clf.Abort();
        int count = await pass;
        // An aborted pass writes some lines, but not all of them.
        Assert.InRange(count, 1, 299999);
        Assert.Equal(1f, clf.Progress);
        clf.Close();
        Assert.Equal(count, File.ReadAllLines(output).Length);
        File.Delete(input);
        File.Delete(output);
    }

    [Fact]
    public void ThrowsWhenAFileCannotBeOpened() {
        string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "log.txt");
        // The Guid directory doesn't exist, so the input can't be opened. Below, the output can't
        // be created either.
        var e = Assert.Throws<SystemException>(() => new CleanLogFile(missing, null, T0, T0).Process());
        Assert.Equal("Can't open Input File", e.Message);
        string input = Path.GetTempFileName();
        e = Assert.Throws<SystemException>(() => new CleanLogFile(input, missing, T0, T0).Process());
        Assert.Equal("Can't open Output File", e.Message);
        File.Delete(input);
    }
}
