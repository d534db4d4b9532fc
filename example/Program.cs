using System;
using MayBE.CleanLogLib;

// A caller of CleanLogFile: INPUT OUTPUT BEGIN END TYPES [SEARCHTYPE KEYWORDS].
// "-" for INPUT or OUTPUT means standard input or output.
class Program {
    static int Main(string[] args) {
        if (args.Length < 5) {
            Console.Error.WriteLine("usage: INPUT OUTPUT BEGIN END TYPES [SEARCHTYPE KEYWORDS]");
            return 2;
        }
        CleanLogFile log = new CleanLogFile(args[0] == "-" ? null : args[0], args[1] == "-" ? null : args[1],
                                            DateTime.Parse(args[2]), DateTime.Parse(args[3]));
        log.AddType((CleanLogFile.LineType)Enum.Parse(typeof(CleanLogFile.LineType), args[4]));
        if (args.Length > 6) {
            // The search type must be set before the keywords.
            log.SearchType = (CleanLogFile.SearchTypes)Enum.Parse(typeof(CleanLogFile.SearchTypes), args[5]);
            log.Keywords = args[6];
        }
        int count = log.Process();
        log.Close();
        Console.Error.WriteLine(count + " lines written");
        return 0;
    }
}
