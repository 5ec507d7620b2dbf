/*
 * Turns the argument array into a flat set of fields, matching option names case-insensitively.
 * Each value option consumes the argument that follows it. An unknown option or a missing value
 * throws ArgumentException with a localized message, and a non-integer value throws from
 * int.Parse. Options that are not given keep their default values: false, null or 0.
 */
using System;
using System.Globalization;

namespace CalviNex.Logger
{
    internal sealed class CommandLine
    {
        public bool Headless;
        public string ConfigPath;
        public int Seconds;
        public int RotateSeconds;
        public int StallEverySeconds;
        public int StallMs;
        public bool Takeover;
        public bool NetDiag;

        public static CommandLine Parse(string[] args)
        {
            CommandLine c = new CommandLine();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i].ToLowerInvariant())
                {
                    case "--headless":
                        c.Headless = true;
                        break;
                    case "--takeover":
                        c.Takeover = true;
                        break;
                    case "--netdiag":
                        c.NetDiag = true;
                        // The benchmark runs only on the console path, so --netdiag also sets
                        // Headless.
                        c.Headless = true;
                        break;
                    case "--config":
                        c.ConfigPath = Next(args, ref i);
                        break;
                    case "--seconds":
                        c.Seconds = Int(Next(args, ref i));
                        break;
                    case "--rotate-seconds":
                        c.RotateSeconds = Int(Next(args, ref i));
                        break;
                    case "--stall-every":
                        c.StallEverySeconds = Int(Next(args, ref i));
                        break;
                    case "--stall-ms":
                        c.StallMs = Int(Next(args, ref i));
                        break;
                    default:
                        throw new ArgumentException(Loc.Format("Cmd_UnknownArg", args[i]));
                }
            }
            return c;
        }

        /// <summary>
        /// Advancing i through ref moves past the consumed value, so the loop never treats that
        /// value as an option.
        /// </summary>
        private static string Next(string[] args, ref int i)
        {
            if (i + 1 >= args.Length)
            {
                throw new ArgumentException(Loc.Format("Cmd_MissingValue", args[i]));
            }
            return args[++i];
        }

        private static int Int(string s)
        {
            // Parsing with NumberStyles.Integer and the invariant culture accepts a leading sign
            // and surrounding whitespace, independent of regional settings.
            return int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }
    }
}
