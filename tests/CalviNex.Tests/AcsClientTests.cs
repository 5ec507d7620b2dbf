/*
 * Runs AcsClient against the controller simulator, with each test opening and disposing its own
 * connection through Connect. The cyclic-collection test declares a 3 × 40 matrix and starts
 * sampling into it every 2 ms. It then checks four things: a second connection sees collection
 * running, the ring holds 40 consecutive samples in time order ending near the current time,
 * partial column reads have the right shape, and the data stops changing once collection stops.
 * The other tests check how unresolvable names are reported and that scalar reads evaluate both
 * plain variables and expressions.
 */
using System;
using System.Threading;
using ACS.SPiiPlusNET;
using CalviNex.Controller;
using Xunit;

namespace CalviNex.Tests
{
    // The simulated controller is shared per endpoint in the process: its users run one at a time.
    [Collection("Controller")]
    public class AcsClientTests
    {
        private static AcsClient Connect()
        {
            var acs = new AcsClient();
            acs.Connect(AcsConnectionType.Simulator, null, 0);
            return acs;
        }

        [Fact]
        public void CyclicCollectionFillsTheRingInTimeOrderUntilStopped()
        {
            using (var acs = Connect())
            {
                // Checked before collection starts: CTIME reads 1.0, the controller can hold
                // enough collected data, and no collection is running yet.
                Assert.Equal(1.0, acs.ReadCtime());
                Assert.True(acs.ReadXarrsize() >= 880 * AcsClient.MaxDcRows);
                Assert.False(acs.IsDcRunning());

                acs.ClearVariables();
                acs.DeclareMatrix("TESTDC", 3, 40);
                acs.StartCyclicDc("TESTDC", 40, 2.0, new[] { "TIME", "FPOS(0)", "RPOS(0) - PE(0)" });
                try
                {
                    using (var other = Connect())
                    {
                        Assert.True(other.IsDcRunning());          // a second connection sees it running
                    }
                    Thread.Sleep(120);                             // more than one ring of 40 x 2 ms

                    double before = acs.ReadTime();
                    double[,] m = acs.ReadColumns("TESTDC", 3, 0, 39);
                    double after = acs.ReadTime();

                    // The ring's write position is unknown, so the newest sample is the column
                    // with the largest TIME.
                    int newest = 0;
                    for (int c = 1; c < 40; c++)
                    {
                        if (m[0, c] > m[0, newest])
                        {
                            newest = c;
                        }
                    }
                    // The newest sample may be up to one 2 ms period older than the time read just
                    // before the columns.
                    Assert.InRange(m[0, newest], before - 2, after);
                    bool moved = false;
                    for (int k = 0; k < 40; k++)
                    {
                        // Stepping back k columns with wrap-around. For example, newest = 3 and k
                        // = 5 give column 38, whose TIME must be 10 less than the newest.
                        int c = (newest - k + 40) % 40;
                        Assert.Equal(m[0, newest] - 2 * k, m[0, c]);
                        Assert.Equal(m[1, c], m[2, c], 9);         // FPOS = RPOS - PE, sampled together
                        // At least one FPOS sample differs from the newest, so the position
                        // changed over the ring's 80 ms.
                        moved |= m[1, c] != m[1, newest];
                    }
                    Assert.True(moved);

                    // Rows 0 to 1 of columns 5 to 7 give a 2 × 3 array, since both column bounds
                    // are inclusive.
                    double[,] part = acs.ReadColumns("TESTDC", 2, 5, 7);
                    Assert.Equal(new[] { 2, 3 }, new[] { part.GetLength(0), part.GetLength(1) });
                }
                finally
                {
                    // Stopping in finally keeps a failed assertion from leaving collection running
                    // on the simulator that the next test in the collection shares.
                    acs.StopCollect();
                }

                Assert.False(acs.IsDcRunning());
                double[,] stopped = acs.ReadColumns("TESTDC", 1, 0, 39);
                // After a pause a second read must equal the first, because a stopped collection
                // no longer writes into the ring.
                Thread.Sleep(10);
                Assert.Equal(stopped, acs.ReadColumns("TESTDC", 1, 0, 39));
                acs.ClearVariables();
            }
        }

        [Fact]
        public void FindInvalidVariablesNamesWhatTheControllerCannotResolve()
        {
            using (var acs = Connect())
            {
                // Of the four names, FPOS(1) and S_ST.#DC resolve, NOSUCH(0) is unknown and FVEL(0
                // is unbalanced. The two bad ones come back in input order as "name: message".
                var bad = acs.FindInvalidVariables(new[] { "FPOS(1)", "NOSUCH(0)", "FVEL(0", "S_ST.#DC" });

                Assert.Equal(2, bad.Count);
                Assert.StartsWith("NOSUCH(0): ", bad[0]);
                // Substring(11) skips the 11 characters of "NOSUCH(0): ", so the controller's own
                // message must also name the variable.
                Assert.Contains("NOSUCH", bad[0].Substring(11));
                Assert.StartsWith("FVEL(0: ", bad[1]);

                // An unresolved name is not a lost link: the engine keeps reading the other channels.
                var ex = Assert.Throws<ACSException>(() => acs.Read(new AcsClient.Scalar("NOSUCH")));
                Assert.False(AcsClient.IsCommunicationError(ex));
            }
        }

        [Theory]
        [InlineData("CTIME", 1.0)]
        [InlineData("(CTIME + 3) * 2 / -4", -2.0)]
        [InlineData("RPOS(2) - FPOS(2) - PE(2)", 0.0)]
        public void ReadScalarReadsVariablesAndExpressions(string text, double expected)
        {
            using (var acs = Connect())
            {
                // Compared to 9 decimal places. For example, with CTIME at 1 the second case gives
                // (1 + 3) * 2 / -4 = -2.
                Assert.Equal(expected, acs.Read(new AcsClient.Scalar(text)), 9);
            }
        }
    }
}
