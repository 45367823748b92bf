using KeypadStation;
using Xunit;
using static SerialPortClassLibrary.Tests.Keypads;

namespace SerialPortClassLibrary.Tests {
    public class ConnectTests {
        [Fact]
        public void SignInMarksTheKeypadsThatPressed() {
            // Keypad 7 is on but pressed nothing, so its sign-in poll is answered with 4E, not 01.
            var (station, keypads) = Connect("/dev/ttyUSB71", "1=1", "3=2", "7=", "8=3");
            using (station) {
                keypads.StartCollect(1);
                Until(keypads, "IsSignIn", 1, 3, 8);
                Assert.Equal("0", Cell(keypads, 7, "IsSignIn"));
                Assert.Equal("开始签到", keypads.VoteState);
                // Heard[0] is the station's start line, and repeated polls of one kind are said
                // only once.
                Assert.Equal(new[] { "config query", "sign-in started", "poll sign-in" }, station.Heard[1..]);
            }
        }

        [Fact]
        public void UnlistedPortLeavesTheObjectInert() {
            var keypads = new SerialPortClass("/dev/ttyUSB79");
            keypads.StartCollect(1);
            keypads.StartCollect(2, false, false, "");
            keypads.EndCollect(1);
            keypads.CloseMachine();
            Assert.Null(keypads.VoteState);
            Assert.Equal(40, keypads.KeyPressInformation.Rows.Count);
            Assert.Equal("0", Cell(keypads, 1, "IsSignIn"));
        }
    }
}
