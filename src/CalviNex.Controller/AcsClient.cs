/*
 * Wraps a SPiiPlus controller session from the ACS.SPiiPlusNET Api: connecting over Ethernet or to
 * the simulator, sending ACSPL text queries, reading variables as doubles, declaring a zero-filled
 * real matrix and running cyclic data collection. Every call except Connect, Close and IsConnected
 * goes through ConnectedApi, so it throws InvalidOperationException until a Connect succeeds.
 * Scalar parses an expression once so that Read can later choose a direct variable read or a text
 * query. IsCommunicationError sorts exceptions thrown by these calls into link failures and the
 * rest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using ACS.SPiiPlusNET;

namespace CalviNex.Controller
{
    public enum AcsConnectionType
    {
        Ethernet,
        Simulator,
    }

    public sealed class AcsClient : IDisposable
    {
        /// <summary>
        /// StartCyclicDc rejects a variable list longer than this 24.
        /// </summary>
        public const int MaxDcRows = 24;

        private Api _api;

        public bool IsConnected
        {
            get
            {
                // Any exception from the library's IsConnected is reported as false rather than
                // thrown.
                try
                {
                    return _api != null && _api.IsConnected;
                }
                catch
                {
                    return false;
                }
            }
        }

        public void Connect(AcsConnectionType type, string ip, int port)
        {
            // Closing first means a failed open below leaves the client disconnected, because _api
            // is set only after the open returns.
            Close();

            var api = new Api();
            if (type == AcsConnectionType.Simulator)
            {
                api.OpenCommSimulator();
            }
            else
            {
                api.OpenCommEthernetTCP(ip, port);
            }
            _api = api;
        }

        public void Close()
        {
            var api = _api;
            // The field is cleared before CloseComm, so the client counts as closed even when
            // CloseComm throws; those errors are swallowed.
            _api = null;
            if (api == null)
            {
                return;
            }
            try
            {
                if (api.IsConnected)
                {
                    api.CloseComm();
                }
            }
            catch
            {
            }
        }

        public void Dispose() => Close();

        private Api ConnectedApi =>
            _api ?? throw new InvalidOperationException("Not connected to the controller.");

        /// <summary>
        /// A null reply becomes an empty string, and the result is trimmed.
        /// </summary>
        public string Query(string command) =>
            (ConnectedApi.Transaction(command) ?? string.Empty).Trim();

        /// <summary>
        /// An index of -1 is the default for an absent subscript, and Scalar uses the same value.
        /// </summary>
        public double ReadDouble(string variable, int index1 = -1, int index2 = -1) =>
            Convert.ToDouble(
                ConnectedApi.ReadVariableAsScalar(variable, ProgramBuffer.ACSC_NONE, index1, index2),
                CultureInfo.InvariantCulture);

        public double ReadTime() => ReadDouble("TIME");

        public string FirmwareVersion() =>
            (ConnectedApi.GetFirmwareVersion() ?? string.Empty).Trim();

        public double ReadCtime() => ReadDouble("CTIME");

        /// <summary>
        /// The cast truncates any fraction in the value read.
        /// </summary>
        public int ReadXarrsize() => (int)ReadDouble("XARRSIZE");

        /// <summary>
        /// Any reply other than exactly "0", including an empty one, counts as running.
        /// </summary>
        public bool IsDcRunning() => Query("?S_ST.#DC") != "0";

        // Runs a query per expression and reports those the controller cannot resolve.
        public List<string> FindInvalidVariables(IEnumerable<string> expressions)
        {
            var bad = new List<string>();
            // Only ACSException is caught, so other errors, such as not being connected, stop the
            // loop and propagate. For "FOO", a failing query adds "FOO: " followed by the
            // exception message.
            foreach (var expr in expressions)
            {
                try
                {
                    Query("?" + expr);
                }
                catch (ACSException ex)
                {
                    bad.Add(expr + ": " + ex.Message);
                }
            }
            return bad;
        }

        public void ClearVariables() => ConnectedApi.ClearVariables();

        public void DeclareMatrix(string name, int rows, int cols)
        {
            // For name M, rows 3 and cols 1000 this declares "M(3)(1000)" and then sends
            // FILL(0,M,0,2,0,999).
            ConnectedApi.DeclareVariable(
                AcsplVariableType.ACSC_REAL_TYPE,
                name + "(" + rows + ")(" + cols + ")");

            string r = Query("FILL(0," + name + ",0," + (rows - 1) + ",0," + (cols - 1) + ")");
            // A successful FILL returns an empty reply, so any text is treated as an error.
            if (r.Length > 0)
            {
                throw new InvalidOperationException("FILL failed: " + r);
            }
        }

        // At most MaxDcRows.
        public void StartCyclicDc(
            string array, int cols, double periodMs, IList<string> variables)
        {
            // Only the upper bound is checked, so an empty list passes.
            if (variables.Count > MaxDcRows)
            {
                throw new ArgumentException("DC supports at most " + MaxDcRows + " rows.");
            }

            // The variable names are sent as one string separated by carriage returns.
            ConnectedApi.DataCollectionExt(
                DataCollectionFlags.ACSC_DCF_CYCLIC,
                Axis.ACSC_NONE,
                array,
                cols,
                periodMs,
                string.Join("\r", variables));
        }

        public void StopCollect() => ConnectedApi.StopCollect();

        // A bare name with optional (i)(j) subscripts, read directly as a variable.
        // Anything richer goes through the ?expr string path instead.
        private static readonly Regex Simple = new Regex(
            @"^\s*([A-Za-z_][A-Za-z0-9_]*)\s*(?:\(\s*(\d+)\s*\))?\s*(?:\(\s*(\d+)\s*\))?\s*$");

        public sealed class Scalar
        {
            public readonly string Text;
            internal readonly string Name;
            internal readonly bool Direct;
            internal readonly int Index1 = -1;
            internal readonly int Index2 = -1;

            public Scalar(string text)
            {
                Text = (text ?? string.Empty).Trim();
                // Text "FPOS(2)" matches with Name FPOS, Index1 2 and Index2 -1. "FPOS(0)+1" does
                // not match and stays non-direct. An empty or null text never matches.
                Match m = Simple.Match(Text);
                if (!m.Success)
                {
                    return;
                }
                Direct = true;
                Name = m.Groups[1].Value;
                if (m.Groups[2].Success)
                {
                    Index1 = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                }
                if (m.Groups[3].Success)
                {
                    Index2 = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
                }
            }
        }

        public double Read(Scalar s)
        {
            if (s.Direct)
            {
                return ReadDouble(s.Name, s.Index1, s.Index2);
            }
            // A reply that does not parse as an invariant-culture number gives NaN instead of
            // throwing. Errors from Query itself still propagate.
            return double.TryParse(Query("?" + s.Text),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                ? value : double.NaN;
        }

        // Typed pull into a pre-allocated buffer.
        public void ReadVector(string name, int from, int count, double[] dest, int offset)
        {
            // The inclusive range is from..from+count-1, so from 10 and count 5 reads elements 10
            // to 14. dest must have room for count values starting at offset.
            object result = ConnectedApi.ReadVariableAsVector(
                name, ProgramBuffer.ACSC_NONE, from, from + count - 1);

            // A double[] of the right length is copied as is. Any other array is converted element
            // by element below.
            if (result is double[] doubles && doubles.Length == count)
            {
                Array.Copy(doubles, 0, dest, offset, count);
                return;
            }
            Array arr = result as Array;
            if (arr == null || arr.Length != count)
            {
                throw new InvalidOperationException(
                    "Unexpected vector " + (result == null ? "null" : result.GetType().Name) +
                    " length " + (arr == null ? -1 : arr.Length) + ", expected " + count + ".");
            }
            for (int i = 0; i < count; i++)
            {
                dest[offset + i] = Convert.ToDouble(arr.GetValue(i), CultureInfo.InvariantCulture);
            }
        }

        // Rows 0..rows-1 of columns from..to as [row, column - from]; row 0 is TIME.
        public double[,] ReadColumns(string array, int rows, int from, int to)
        {
            // With from 1 and to 3, cols is 3 and result column c holds controller column from+c.
            int cols = to - from + 1;
            object result = ConnectedApi.ReadVariableAsMatrix(
                array, ProgramBuffer.ACSC_NONE, 0, rows - 1, from, to);

            // A correctly shaped double[,] from the library is returned without copying.
            if (result is double[,] doubles && doubles.GetLength(0) == rows && doubles.GetLength(1) == cols)
            {
                return doubles;
            }
            Array arr = result as Array;
            // Anything that is not a two-dimensional array of exactly rows by cols is rejected.
            if (arr == null || arr.Rank != 2 || arr.GetLength(0) != rows || arr.GetLength(1) != cols)
            {
                throw new InvalidOperationException(
                    "Unexpected matrix " + (result == null ? "null" : result.GetType().Name) +
                    ", expected " + rows + "x" + cols + ".");
            }
            var m = new double[rows, cols];
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    m[r, c] = Convert.ToDouble(arr.GetValue(r, c), CultureInfo.InvariantCulture);
                }
            }
            return m;
        }

        public static bool IsCommunicationError(Exception ex)
        {
            // An ACSException counts as a link failure only when its message contains
            // "communication", "timeout", "connection" or "handle", compared case-insensitively.
            if (ex is ACSException acsException)
            {
                string msg = acsException.Message ?? string.Empty;
                return msg.IndexOf("communication", StringComparison.OrdinalIgnoreCase) >= 0
                    || msg.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0
                    || msg.IndexOf("connection", StringComparison.OrdinalIgnoreCase) >= 0
                    || msg.IndexOf("handle", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            // COM and IO exceptions always count as link failures. Any other exception type never
            // does.
            return ex is System.Runtime.InteropServices.COMException
                || ex is System.IO.IOException;
        }
    }
}
