// Stands in for the vendor's ACS.SPiiPlusNET library and simulates a SPiiPlus controller in the process.
using System;

namespace ACS.SPiiPlusNET
{
    public enum ProgramBuffer { ACSC_NONE = -1 }

    public enum AcsplVariableType { ACSC_REAL_TYPE = 1 }

    [Flags]
    public enum DataCollectionFlags { ACSC_DCF_CYCLIC = 1 }

    public enum Axis { ACSC_NONE = -1 }

    public class ACSException : Exception
    {
        public ACSException(string message) : base(message)
        {
        }
    }

    public class Api
    {
        private Controller _c;

        public bool IsConnected => _c != null;

        public void OpenCommSimulator() => _c = Controller.At("Simulator");

        /// <summary>
        /// No network is used here: the address and port only select a controller simulated in this
        /// process, where the vendor library opens a TCP connection.
        /// </summary>
        public void OpenCommEthernetTCP(string address, int port) => _c = Controller.At(address + ":" + port);

        public void CloseComm() => _c = null;

        // Every call brings the controller's data collection up to its present time first.
        private T Run<T>(Func<Controller, T> call)
        {
            Controller c = _c ?? throw new ACSException("No communication with the controller.");
            lock (c)
            {
                c.CatchUp();
                return call(c);
            }
        }

        public string Transaction(string command) => Run(c => c.Transaction(command));

        /// <summary>
        /// This is a fixed string, where the vendor library reads the version from the controller.
        /// </summary>
        public string GetFirmwareVersion() => Run(c => "SPiiPlus simulator 1.0");

        public object ReadVariableAsScalar(string variable, ProgramBuffer nBuf, int from1 = -1, int from2 = -1) =>
            Run(c => c.Read(variable, c.Find(variable), from1, from2, c.T));

        public object ReadVariableAsVector(string variable, ProgramBuffer nBuf, int from1, int to1) =>
            Run(c =>
            {
                Controller.Var v = c.Find(variable);
                var result = new double[Math.Max(0, to1 - from1 + 1)];
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = c.Read(variable, v, from1 + i, -1, c.T);
                }
                return result;
            });

        public object ReadVariableAsMatrix(string variable, ProgramBuffer nBuf, int fromRow, int toRow, int fromCol, int toCol) =>
            Run(c =>
            {
                Controller.Var v = c.Find(variable);
                var result = new double[Math.Max(0, toRow - fromRow + 1), Math.Max(0, toCol - fromCol + 1)];
                for (int i = 0; i < result.GetLength(0); i++)
                {
                    for (int j = 0; j < result.GetLength(1); j++)
                    {
                        result[i, j] = c.Read(variable, v, fromRow + i, fromCol + j, c.T);
                    }
                }
                return result;
            });

        public void ClearVariables() => Run(c => { c.User.Clear(); return 0; });

        public void DeclareVariable(AcsplVariableType type, string name) => Run(c => { c.Declare(name); return 0; });

        /// <summary>
        /// The flags and axis are ignored, and the collection always wraps as a cycle; in the
        /// vendor library that needs ACSC_DCF_CYCLIC.
        /// </summary>
        public void DataCollectionExt(DataCollectionFlags flags, Axis axis, string array, int nSample, double period, string vars) =>
            Run(c => { c.StartCollect(array, nSample, period, vars.Split('\r')); return 0; });

        public void StopCollect() => Run(c => { c.Dc = null; return 0; });
    }
}
