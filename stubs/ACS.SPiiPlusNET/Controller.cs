// Stands in for the vendor's ACS.SPiiPlusNET library and simulates a SPiiPlus controller in the process.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ACS.SPiiPlusNET
{
    // One simulated controller per endpoint, shared by every Api connected to it. Callers lock it.
    internal sealed class Controller
    {
        private const double Ctime = 1;              // controller cycle, ms
        private const int Xarrsize = 100000;         // elements a user array may hold
        private const int Axes = 8;
        private const double PowerUpMs = 10000;      // TIME when the endpoint is first opened
        private const double LagS = 0.002;           // the feedback follows the reference this much later
        private const int DcBit = 1;                 // S_ST.#DC

        private static readonly Dictionary<string, Controller> All = new Dictionary<string, Controller>();

        public static Controller At(string endpoint)
        {
            lock (All)
            {
                if (!All.TryGetValue(endpoint, out Controller c))
                {
                    All[endpoint] = c = new Controller();
                }
                return c;
            }
        }

        internal sealed class Var
        {
            public int Dim1, Dim2;                   // 0 when that index is absent
            public double[,] Data;                   // user arrays
            public Func<int, double, double> Get;    // standard variables: (index, TIME) -> value
        }

        internal sealed class Collection
        {
            public double[,] Data;
            public int Cols;
            public double Start, Period;
            public Func<double, double>[] Vars;
            public long Next;
        }

        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly Dictionary<string, Var> _std = new Dictionary<string, Var>();
        public readonly Dictionary<string, Var> User = new Dictionary<string, Var>();
        public Collection Dc;
        public double T;                             // TIME of the call in progress

        private Controller()
        {
            Std("TIME", 0, (i, t) => t);
            Std("CTIME", 0, (i, t) => Ctime);
            Std("XARRSIZE", 0, (i, t) => Xarrsize);
            Std("S_ST", 0, (i, t) => Dc != null ? DcBit : 0);
            // Every axis moves on its sine from the start, with no enable or motion command, while
            // on a real controller RPOS and FPOS change only when a motion is commanded.
            Std("RPOS", Axes, (i, t) => Motion(i, t / 1000, false));
            Std("RVEL", Axes, (i, t) => Motion(i, t / 1000, true));
            Std("FPOS", Axes, (i, t) => Motion(i, t / 1000 - LagS, false));
            Std("FVEL", Axes, (i, t) => Motion(i, t / 1000 - LagS, true));
            Std("PE", Axes, (i, t) => Motion(i, t / 1000, false) - Motion(i, t / 1000 - LagS, false));
        }

        private void Std(string name, int dim, Func<int, double, double> get) =>
            _std[name] = new Var { Dim1 = dim, Get = get };

        // Axis i moves on a sine of 10(i+1) mm at (i+1)/2 Hz: its position, or its velocity in mm/s.
        private static double Motion(int i, double s, bool velocity)
        {
            double a = 10 * (i + 1), w = Math.PI * (i + 1);
            return velocity ? a * w * Math.Cos(w * s) : a * Math.Sin(w * s);
        }

        // Samples every period the collection has passed, at most one ring, and fixes the call's TIME.
        public void CatchUp()
        {
            // TIME follows this process's clock from a fixed start set when the endpoint is first
            // opened here, so a new connection does not reset it; a real controller counts TIME
            // from its own power-up.
            T = PowerUpMs + Math.Floor(_clock.Elapsed.TotalMilliseconds / Ctime) * Ctime;
            Collection dc = Dc;
            if (dc == null)
            {
                return;
            }
            long last = (long)Math.Floor((T - dc.Start) / dc.Period + 1e-9);
            for (long k = Math.Max(dc.Next, last - dc.Cols + 1); k <= last; k++)
            {
                for (int r = 0; r < dc.Vars.Length; r++)
                {
                    dc.Data[r, (int)(k % dc.Cols)] = dc.Vars[r](dc.Start + k * dc.Period);
                }
            }
            dc.Next = Math.Max(dc.Next, last + 1);
        }

        public Var Find(string name) =>
            _std.TryGetValue(name, out Var v) || User.TryGetValue(name, out v)
                ? v : throw new ACSException("Undefined variable: " + name);

        public double Read(string name, Var v, int i, int j, double t)
        {
            if ((i >= 0) != (v.Dim1 > 0) || (j >= 0) != (v.Dim2 > 0) || i >= v.Dim1 || j >= v.Dim2)
            {
                throw new ACSException("Index missing or out of range: " + name +
                    (i >= 0 ? "(" + i + ")" : "") + (j >= 0 ? "(" + j + ")" : ""));
            }
            return v.Data != null ? v.Data[i, j] : v.Get(i, t);
        }

        private static readonly Regex Matrix = new Regex(@"^\s*([A-Za-z_]\w*)\s*\(\s*([1-9]\d*)\s*\)\s*\(\s*([1-9]\d*)\s*\)\s*$");

        /// <summary>
        /// Only two-dimensional arrays with both sizes at least 1 can be declared, and always as
        /// real values; a real controller also accepts scalars, one-dimensional arrays and integer
        /// variables.
        /// </summary>
        public void Declare(string text)
        {
            Match m = Matrix.Match(text);
            if (!m.Success || _std.ContainsKey(m.Groups[1].Value))
            {
                throw new ACSException("Bad declaration: " + text);
            }
            int rows = int.Parse(m.Groups[2].Value), cols = int.Parse(m.Groups[3].Value);
            if ((long)rows * cols > Xarrsize)
            {
                throw new ACSException("Array " + text + " exceeds XARRSIZE " + Xarrsize + ".");
            }
            User[m.Groups[1].Value] = new Var { Dim1 = rows, Dim2 = cols, Data = new double[rows, cols] };
        }

        private static readonly Regex Fill = new Regex(@"^\s*FILL\s*\((.*)\)\s*$");

        /// <summary>
        /// Only two command forms are understood: a ?expression query and FILL with six arguments.
        /// Any other ACSPL+ command, which a real controller would run, throws ACSException here.
        /// </summary>
        public string Transaction(string command)
        {
            string cmd = (command ?? string.Empty).Trim();
            if (cmd.StartsWith("?"))
            {
                return Parser.Compile(this, cmd.Substring(1))(T).ToString(CultureInfo.InvariantCulture);
            }
            Match m = Fill.Match(cmd);
            string[] a = m.Groups[1].Value.Split(',');
            if (!m.Success || a.Length != 6)
            {
                throw new ACSException("Bad command: " + cmd);
            }
            double value = Parser.Compile(this, a[0])(T);
            string name = a[1].Trim();
            Var v = Find(name);
            if (v.Data == null)
            {
                throw new ACSException("FILL needs a user array: " + name);
            }
            int r2 = (int)Parser.Compile(this, a[3])(T), c2 = (int)Parser.Compile(this, a[5])(T);
            for (int i = (int)Parser.Compile(this, a[2])(T); i <= r2; i++)
            {
                for (int j = (int)Parser.Compile(this, a[4])(T); j <= c2; j++)
                {
                    Read(name, v, i, j, T);
                    v.Data[i, j] = value;
                }
            }
            return string.Empty;
        }

        public void StartCollect(string array, int cols, double period, string[] vars)
        {
            Var v = Find(array);
            if (Dc != null)
            {
                throw new ACSException("Data collection is already running.");
            }
            if (v.Data == null || vars.Length > v.Dim1 || cols < 1 || cols > v.Dim2)
            {
                throw new ACSException("Array " + array + " cannot hold " + vars.Length + " x " + cols + " samples.");
            }
            var f = new Func<double, double>[vars.Length];
            for (int r = 0; r < f.Length; r++)
            {
                f[r] = Parser.Compile(this, vars[r]);
                f[r](T);
            }
            double ticks = Math.Max(1, Math.Round(period / Ctime));
            Dc = new Collection { Data = v.Data, Cols = cols, Start = T, Period = ticks * Ctime, Vars = f };
            CatchUp();
        }

        // ?expr: numbers, variables with indices, S_ST.#DC, + - * / and parentheses, compiled to a function of TIME.
        private sealed class Parser
        {
            private readonly Controller _c;
            private readonly string _s;
            private int _p;

            private Parser(Controller c, string s)
            {
                _c = c;
                _s = s;
            }

            public static Func<double, double> Compile(Controller c, string text)
            {
                var p = new Parser(c, text ?? string.Empty);
                Func<double, double> f = p.Sum();
                if (p.Next() != '\0')
                {
                    throw p.Bad();
                }
                return f;
            }

            private ACSException Bad() => new ACSException("Bad expression: " + _s.Trim());

            private char Next()
            {
                while (_p < _s.Length && char.IsWhiteSpace(_s[_p]))
                {
                    _p++;
                }
                return _p < _s.Length ? _s[_p] : '\0';
            }

            private bool Eat(char ch)
            {
                if (Next() != ch)
                {
                    return false;
                }
                _p++;
                return true;
            }

            private Func<double, double> Sum()
            {
                Func<double, double> f = Product();
                while (true)
                {
                    Func<double, double> a = f, b;
                    if (Eat('+')) { b = Product(); f = t => a(t) + b(t); }
                    else if (Eat('-')) { b = Product(); f = t => a(t) - b(t); }
                    else return f;
                }
            }

            private Func<double, double> Product()
            {
                Func<double, double> f = Unary();
                while (true)
                {
                    Func<double, double> a = f, b;
                    if (Eat('*')) { b = Unary(); f = t => a(t) * b(t); }
                    else if (Eat('/')) { b = Unary(); f = t => a(t) / b(t); }
                    else return f;
                }
            }

            private Func<double, double> Index()
            {
                if (!Eat('('))
                {
                    return null;
                }
                Func<double, double> f = Sum();
                return Eat(')') ? f : throw Bad();
            }

            private string Name()
            {
                int start = _p;
                while (_p < _s.Length && (char.IsLetterOrDigit(_s[_p]) || _s[_p] == '_'))
                {
                    _p++;
                }
                return _p > start ? _s.Substring(start, _p - start) : null;
            }

            private Func<double, double> Unary()
            {
                if (Eat('-'))
                {
                    Func<double, double> a = Unary();
                    return t => -a(t);
                }
                if (Eat('+'))
                {
                    return Unary();
                }
                if (Eat('('))
                {
                    Func<double, double> a = Sum();
                    return Eat(')') ? a : throw Bad();
                }
                char ch = Next();
                if (char.IsDigit(ch) || ch == '.')
                {
                    int start = _p;
                    while (_p < _s.Length && (char.IsDigit(_s[_p]) || _s[_p] == '.'))
                    {
                        _p++;
                    }
                    return double.TryParse(_s.Substring(start, _p - start), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double n) ? t => n : throw Bad();
                }
                string name = (char.IsLetter(ch) || ch == '_') ? Name() : throw Bad();
                Func<double, double> i = Index(), j = i == null ? null : Index();
                bool dcBit = Eat('.');
                // Only S_ST.#DC can be read as a bit, and any other .#name throws here; ACSPL+
                // defines many more bit names on status variables.
                if (dcBit && !(Eat('#') && Name() == "DC" && name == "S_ST"))
                {
                    throw new ACSException("Undefined bit in " + _s.Trim());
                }
                Controller c = _c;
                Var v = c.Find(name);
                return t =>
                {
                    double x = c.Read(name, v, i == null ? -1 : (int)i(t), j == null ? -1 : (int)j(t), t);
                    return dcBit ? (((int)x & DcBit) != 0 ? 1 : 0) : x;
                };
            }
        }
    }
}
