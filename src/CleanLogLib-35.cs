using System;
using System.Text;
using System.IO;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MayBE.CleanLogLib {
    class RegexHandler {
        bool whoraid = false;

        // The class handles these.   It just makes the code easier to read, and I
        // could easily return to the other configuration if I wanted...
        struct TypePair {
            Regex reg;
            public readonly CleanLogFile.LineType type;
            public TypePair( string match, CleanLogFile.LineType type ) {
                reg = new Regex( match, RegexOptions.Compiled );
                this.type = type;
            }
            public bool IsMatch( string input ) { return reg.IsMatch( input ); }
        }
        // Strip Timestamp
        static readonly Regex CleanMatch = new Regex(@"^\(\d+\)\[\w{3} \w{3} \d\d \d\d:\d\d:\d\d \d{4}\]\s+",RegexOptions.Compiled);

        /// <summary>
        /// Order matters, because TypeOf takes the first pattern that matches.
        /// </summary>
        static readonly TypePair[] Matches = new TypePair[] {
            new TypePair(@"^\\aNPC ",                                       CleanLogFile.LineType.NPC),
            new TypePair(@"^(\\aPC.*?\\/a|You) says? to the guild",         CleanLogFile.LineType.Guild),       // guild
            new TypePair(@"^Guildmate:\s+"                         ,         CleanLogFile.LineType.Guild),       // guild
            new TypePair(@"^(\\aPC.*?\\/a|You) says? to the raid party",    CleanLogFile.LineType.Raid),        // raid
            new TypePair(@"^(\\aPC.*?\\/a|You) says?,",                     CleanLogFile.LineType.Say),         // say
            new TypePair(@"^(\\aPC.*?\\/a|You) says? to the group",         CleanLogFile.LineType.Group),       // group
            new TypePair(@"^(\\aPC.*?\\/a|You) tells? [\w.]+,",              CleanLogFile.LineType.Tell),        // tell
            new TypePair(@"^\\#.*(buys|bought).*\\/c$",                     CleanLogFile.LineType.Sale),
            new TypePair(@"^(\\aPC.*?\\/a|You) tells? [\w._-]+ \(\d+\)",    CleanLogFile.LineType.Channel),     // channel
            new TypePair(@"^(\\aPC.*?\\/a|You) shouts?,",                   CleanLogFile.LineType.Shout),       // shout
            new TypePair(@"^(\\aPC.*?\\/a|You) says? out of character,",    CleanLogFile.LineType.OOC),         // ooc
            new TypePair(@"^/whoraid search results",                       CleanLogFile.LineType.WhoRaid),
            new TypePair(@"^\d+ players found",                             CleanLogFile.LineType.EndMarker),
            new TypePair(@" loots \\aITEM -?\d+ -?\d+:.*\\/a from" ,         CleanLogFile.LineType.Loot),
            new TypePair(@" looted the (Legendary|Fabled) \\aITEM -?\d+ -?\d+:.*\\/a", CleanLogFile.LineType.Loot),
        };
        struct Mods {
            Regex reg;
            string replacement;
            public Mods(string match, string replacement) {
                reg = new Regex( match, RegexOptions.Compiled );
                this.replacement = replacement;
            }
            public string Replace( string input ){ return reg.Replace(input,replacement); }
        }
        // These are the mods
        static readonly Mods[] Modifications = new Mods[] {
            new Mods(@"^\(\d+\)",""),
            new Mods(@"\\a.*?:(.*?)\\/a", "$1"),   // ITEMS and PCs
            new Mods(@"\\\#[0-9A-F]{6}", ""),
            new Mods(@"\\/c$",""),
        };
        public CleanLogFile.LineType TypeOf(string line ){
            CleanLogFile.LineType mt = CleanLogFile.LineType.Other;
            // The patterns are anchored to the text after the timestamp, so the timestamp is cut
            // first.
            line = CleanMatch.Replace(line,"");
            // Find if we match anything...
            foreach( TypePair tp in Matches )
                if( tp.IsMatch(line )) {
                    mt = tp.type;
                    break;
                }
            /* whoraid handling... */
            switch( mt ) {
                case CleanLogFile.LineType.WhoRaid:
                    whoraid = true;
                    break;
                case CleanLogFile.LineType.EndMarker:
                    if( whoraid )
                        mt = CleanLogFile.LineType.WhoRaid;
                    whoraid = false;
                    break;
                default:
                    if( whoraid )
                        mt = CleanLogFile.LineType.WhoRaid;
                    break;
            }
            return mt;
        }
        public string Modify(string line ) {
            foreach( Mods mod in Modifications )
                line = mod.Replace(line );
            return line;
        }
    }
    public class CleanLogFile : IDisposable {
        protected static readonly Regex TimeStampMatch = new Regex(@"^\(\d+\)\[(\w{3})\s(\w{3})\s(\d\d)\s(\d\d:\d\d:\d\d)\s(\d{4})\]", RegexOptions.Compiled);
        TextReader from;
        TextWriter to;
        DateTime begin;
        DateTime end;
        FileStream InputStream;
        string input;
        string output;
        string[] keywords;
        private long FileSize = 0;
        protected bool stop_processing = false;
        bool disposed = false;

        /* Real methods now */
        public CleanLogFile(string input, string output, DateTime begin, DateTime end) {
            this.input = input;
            this.output = output;
            this.begin = begin;
            this.end = end;
        }

        void OpenFiles() {
            if (input != null) {
                try {
                    // ReadWrite sharing lets the log be written while it is read. FileSize is
                    // fixed at open, so if the file grows, Progress can pass 1.
                    InputStream = new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    FileSize = InputStream.Length;
                    from = new StreamReader(InputStream);
                } catch (SystemException e) {
                    throw new SystemException("Can't open Input File",e);
                } // Can't open input
            } else {
                from = Console.In;
            }
            if (output != null) {
                try {
                    to = new StreamWriter(new FileStream(output, FileMode.Create, FileAccess.Write));
                } catch (SystemException e) {
                    throw new SystemException("Can't open Output File",e);
                } // Can't open output...
            } else {
                to = Console.Out;
            }
        }

        LineType TypesWanted = LineType.None;
        public void AddType(LineType type) { TypesWanted |= type; }
        public LineType Types { get { return TypesWanted; } }

        // The Regex String to search for
        Regex keyreg = null;
        string cregstr;
        
        // how to search = any/all...
        public enum SearchTypes : int {
            SearchAny = 0,      // OR together keywords.
            SearchAll = 1,      // AND together keywords
            SearchExact = 2,    // Search Exactly
            SearchRegex = 3,    // Raw Regex.
        }
        SearchTypes searchtype = SearchTypes.SearchAny;
        public SearchTypes SearchType {
            get { return searchtype; }
            set { searchtype =value; }
        }
        public string Keywords {

            get {
                StringBuilder retval = new StringBuilder();
                foreach( string word in keywords ?? new string[0] )
                    retval.Append(word + " ");
                return retval.ToString().Trim();
            }
            set {
                if (value == null) {
                    keywords = null;
                    keyreg = null;
                } else {
                    cregstr = value.Trim();
                    // The words alone, so "foo, bar" gives "foo", "bar". SearchAll needs every
                    // word to appear in the line; empty pieces always match.
                    keywords = Regex.Split( cregstr, @"\W+" );
                    if( cregstr.Length > 0) {
                        // This uses the search type in force when Keywords is set, so set
                        // SearchType first.
                        switch( searchtype ) {
                            case SearchTypes.SearchAny:
                                // "foo bar" becomes "(foo)|(bar)".
                                cregstr = Regex.Replace(cregstr, @"\W*(\w+)\W*", @"($1)|");
                                cregstr = cregstr.Trim('|');
                                break;
                            case SearchTypes.SearchAll:
                                wordcount = Regex.Matches(cregstr, @"(\b\w+\b)").Count;
                                cregstr = Regex.Replace(cregstr, @"\W*(\w+)\W*", @"($1)|");
                                cregstr = cregstr.Trim('|');
                                break;
                            case SearchTypes.SearchExact:
                                cregstr = Regex.Escape(cregstr);
                                break;
                            case SearchTypes.SearchRegex:
                                cregstr = Regex.Replace(cregstr,@"\s+",@"\s+");
                                break;
                        }
                        // Any capital in the final pattern makes matching case sensitive,
                        // including one in a user-written escape such as \W.
                        if (Regex.IsMatch(cregstr, "[A-Z]" )) {
                            keyreg = new Regex(cregstr);
                            comparison = StringComparison.CurrentCulture;
                        } else {
                            keyreg = new Regex(cregstr,RegexOptions.IgnoreCase);
                            comparison = StringComparison.CurrentCultureIgnoreCase;
                        }
                    } else {
                        // A blank string leaves keyreg null, so every line passes ContainsKeyword.
                        keyreg = null;
                    }
                }
            }
        }
        // This is the SmartKeyword Index stuff
        private StringComparison comparison = StringComparison.CurrentCulture;

        [Flags]
        public enum LineType : uint {
            None = 0,
            Group = 1,
            Guild = 2,
            Tell = 4,
            Raid = 8,
            NPC = 16,
            Say = 32,
            Sale = 64,
            Channel = 128,
            Other = 256,
            Shout = 512,
            OOC   = 1024,
            WhoRaid = 2048,
            Loot = 4096,
            EndMarker = 2147483648,  // keep whoraid results in file list...
            
        }
        private int wordcount = 0;

        public int Process() {
            OpenFiles();
            SeekToStart();
            string line;
            int count = 0;
            // A fresh handler per pass, so whoraid state never carries over.
            RegexHandler handler = new RegexHandler();
            while ((line = from.ReadLine()) != null) {
                Match m = TimeStampMatch.Match(line);
                // Lines without a timestamp are dropped.
                if (!m.Success) continue;
                // m.Groups[1..5] -> day month dayofmonth timeofday year
                DateTime t = DateTime.Parse(m.Result("$1, $3 $2 $5 $4"), CultureInfo.InvariantCulture);
                // Stops at the first line after end, taking the log to be in time order. Abort
                // only takes effect at a timestamped line.
                if (t > end || stop_processing) break; // Out of date range...
                if (t >= begin) {
                    LineType Newtype = handler.TypeOf(line);
                    // A line is written if its type is any wanted flag. Unmatched lines are Other
                    // and need that flag.
                    if (((TypesWanted & Newtype) > 0) && ContainsKeyword(line)) {
                        line = handler.Modify(line);
                        to.WriteLine(line);
                        count++;
                    }
                }
            }
            FileSize = 0;

            return count;
        }

        // Return true if the keywords aren't set or the string has a keyword in it later on.
        private bool ContainsKeyword(string line) {
            if (keyreg == null ) return true;
            switch (searchtype) {
                case SearchTypes.SearchAll:
                    // The pattern finds any one word as a quick filter; the loop then demands
                    // every piece.
                    if (keyreg.IsMatch(line)) {
                        foreach (string word in keywords) {
                            if (line.IndexOf(word, comparison) == -1)
                                return false;
                        }
                        return true;
                    } else 
                        return false;
                default:
                        return keyreg.IsMatch(line);
            }
        }


        // This method moves the seek pointer per SeekToStart.doc
        // Does NOT WORK WELL on logfiles that are cleaned.  Regex's too agro for 'find the timestamp'
        void SeekToStart() {
            StreamReader reader;
            DateTime? currentTime;
            // Abort if its a file we can't seek within...
            if (InputStream == null || !InputStream.CanSeek) return;

            // A second reader on the same stream. It is not closed, because that would close
            // InputStream. The final seek must come before `from` reads anything, so that its
            // buffer holds nothing from an old position.
            reader = new StreamReader(InputStream);
            InputStream.Seek(0, SeekOrigin.Begin);
            currentTime = read_next_line(reader);
            long lastseek = 0, beginning_pos = 0;
            // Bisect only when the start time falls after the first timestamp in the file;
            // otherwise reading starts at the top.
            if (currentTime.HasValue && begin > currentTime) {
                long currentseek_pos = 0;
                // The loop ends once a step moves 500 bytes or less.
                do {
                    lastseek = currentseek_pos;

                    // At or past the start time, step back by half the distance to the last
                    // position known to be earlier, then forward 500 bytes. Before it, step forward
                    // by half the rest of the file minus 500 and remember the earlier position. With
                    // FileSize 10000, the first step goes to 4500.
                    if (currentTime >= begin)
                        currentseek_pos -= (currentseek_pos - beginning_pos) / 2 - 500;
                    else {
                        currentseek_pos += (FileSize - currentseek_pos) / 2 - 500;
                        beginning_pos = lastseek;
                    }

                    InputStream.Seek(Math.Max(currentseek_pos, 0L), SeekOrigin.Begin);
                    currentTime = read_next_line(reader);
                } while (Math.Abs(currentseek_pos - lastseek) > 500);
            }
            // Read from the last position known to be earlier than the start time. Process then
            // drops the cut line, which has no timestamp, and the earlier lines by date.
            InputStream.Seek(Math.Max(beginning_pos, 0L), SeekOrigin.Begin);

        }
        DateTime? read_next_line(StreamReader reader) {
            Match m = null;
            string line;
            // The reader has buffered past the stream position. Discarding the buffer makes
            // ReadLine start where the stream was just sought.
            reader.DiscardBufferedData();
            while ((line = reader.ReadLine()) != null) {
                m = TimeStampMatch.Match(line);
                if (m.Success) break;
            }
            return (m == null || !m.Success) ? (DateTime?)null :
            DateTime.Parse(m.Result("$1, $3 $2 $5 $4"), CultureInfo.InvariantCulture);

        }
        /* Other bits and pieces */
        public void Abort() {
            // Process reads this between lines, so another thread can stop a running pass.
            stop_processing = true;
        }
        public float Progress {
            get {
                // With standard input, or after Process ends, this reports 1.
                if (FileSize > 0) {
                    // Position includes the reader's read-ahead, so this runs ahead of the lines
                    // handled.
                    return (float)InputStream.Position / FileSize;
                } else
                    return 1f;
            }
        }
        // To handle the common dispose/finalize accross close method
        private void Dispose(bool disposing) {
            if (!disposed) {
                if (disposing) {
                    // Standard input and output belong to the process: flushed, not closed.
                    if (from != null && input != null) from.Close();
                    if (to != null && output != null) to.Close();
                    else if (to != null) to.Flush();
                    if (InputStream != null) InputStream.Close();
                }
            }
        }
        #region IDisposable Members
        // To clean up when we Dispose.
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        public void Close() { Dispose(); }
        #endregion
        ~CleanLogFile() {
            Dispose(false);
        }
    }
    
    
}
