using Xunit;
using static SerialPortClassLibrary.Tests.Keypads;

namespace SerialPortClassLibrary.Tests {
    public class GradeTests {
        class Scores : SerialPortClass {
            public double Of(byte b1, byte b2, byte b3, byte b4, byte decimals) {
                return getEvaluate(b1, b2, b3, b4, decimals);
            }
        }

        [Fact]
        public void ExamineStoresGradesFourToEight() {
            // Keypad 2 presses 3, which the test expects not to be stored as a grade.
            var (station, keypads) = Connect("/dev/ttyUSB75", "1=4", "2=3", "3=8");
            using (station) {
                SignIn(keypads, 1, 2, 3);
                keypads.StartCollect(4);
                Until(keypads, "IsVote", 1, 3);
                Assert.Equal("4", Cell(keypads, 1, "VoteData"));
                Assert.Equal("8", Cell(keypads, 3, "VoteData"));
                Assert.Equal("0", Cell(keypads, 2, "IsVote"));
                Assert.Equal("开始评定", keypads.VoteState);
            }
        }

        [Fact]
        public void EvaluateStoresScores() {
            // The station sends 12.34 as BCD 00 00 12 34 with 2 decimals, and 95 as 00 00 00 95
            // with 0 decimals.
            var (station, keypads) = Connect("/dev/ttyUSB76", "1=12.34", "2=95");
            using (station) {
                SignIn(keypads, 1, 2);
                keypads.StartCollect(5);
                Until(keypads, "IsVote", 1, 2);
                Assert.Equal(12.34, keypads.KeyPressInformation.Rows[0]["VoteData"]);
                Assert.Equal(95.0, keypads.KeyPressInformation.Rows[1]["VoteData"]);
                Assert.Equal("开始评分", keypads.VoteState);
            }
        }

        [Fact]
        public void ScoreBytesAreReadAsBcd() {
            var scores = new Scores();
            Assert.Equal(12.34, scores.Of(0x00, 0x00, 0x12, 0x34, 2));
            // The nibble A in 0x1a is not a BCD digit, and the result is -1.
            Assert.Equal(-1, scores.Of(0x00, 0x00, 0x1a, 0x34, 2));
        }
    }
}
