/*
 * Checks that ending a vote resets IsVote and VoteData to 0 for all 40 rows while sign-in marks
 * stay, and that a vote started after CloseMachine is still polled.
 */
using System.Linq;
using Xunit;
using static SerialPortClassLibrary.Tests.Keypads;

namespace SerialPortClassLibrary.Tests {
    public class EndTests {
        [Fact]
        public void EndingAModeClearsAnswersAndKeepsSignIn() {
            var (station, keypads) = Connect("/dev/ttyUSB77", "1=1", "2=2");
            using (station) {
                SignIn(keypads, 1, 2);
                // The end-of-sign-in frame, AF with byte 4 set to 01, must reach the station
                // before the vote starts.
                Until(() => station.Heard.Contains("sign-in ended"));
                keypads.StartCollect(2, false, false, "");
                Until(keypads, "IsVote", 1, 2);
                keypads.EndCollect(2);
                for (int id = 1; id <= 40; id++) {
                    Assert.Equal("0", Cell(keypads, id, "IsVote"));
                    Assert.Equal("0", Cell(keypads, id, "VoteData"));
                    Assert.Equal(id <= 2 ? "1" : "0", Cell(keypads, id, "IsSignIn"));
                }
            }
        }

        [Fact]
        public void CloseMachineSwitchesTheKeypadsOff() {
            var (station, keypads) = Connect("/dev/ttyUSB78", "1=1");
            using (station) {
                SignIn(keypads, 1);
                keypads.CloseMachine();
                Until(() => station.Heard.Contains("close"));
                keypads.StartCollect(2, false, false, "");
                // Last() is the newest kind heard, so this passes only once vote polls follow the
                // close frame.
                Until(() => station.Heard.Last() == "poll vote");
            }
        }
    }
}
