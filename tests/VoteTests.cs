using System;
using System.Reflection;
using System.Threading;
using Xunit;
using static SerialPortClassLibrary.Tests.Keypads;

namespace SerialPortClassLibrary.Tests {
    public class VoteTests {
        // Keypad 2 presses 4 and keypad 3 signs in only later: both are polled before keypad 5.
        static readonly string[] Answers = { "1=1", "2=4", "3=", "4=2", "5=3" };

        /// <summary>
        /// Shared by every vote run: VoteData holds the pressed digit as text, and keypads 2 and 3
        /// keep IsVote at 0.
        /// </summary>
        static void AssertVotes(SerialPortClass keypads) {
            Until(keypads, "IsVote", 1, 4, 5);
            Assert.Equal("1", Cell(keypads, 1, "VoteData"));
            Assert.Equal("2", Cell(keypads, 4, "VoteData"));
            Assert.Equal("3", Cell(keypads, 5, "VoteData"));
            Assert.Equal("0", Cell(keypads, 2, "IsVote"));
            Assert.Equal("0", Cell(keypads, 3, "IsVote"));
            Assert.Equal("开始表决", keypads.VoteState);
        }

        [Fact]
        public void VoteStoresKeysOfSignedInKeypads() {
            var (station, keypads) = Connect("/dev/ttyUSB72", Answers);
            using (station) {
                SignIn(keypads, 1, 2, 4, 5);
                // Keypad 3 now has a key to press, but it signed in with an empty answer.
                station.SetAnswer("3=2");
                keypads.StartCollect(2, false, false, "");
                AssertVotes(keypads);
                keypads.EndCollect(2);
                // The third argument true selects one-key voting, which the station hears as 44
                // poll frames.
                keypads.StartCollect(2, false, true, "");
                AssertVotes(keypads);
                Assert.Contains("poll one-key vote", station.Heard);
            }
        }

        [Fact]
        public void VoteWithTitleDownloadsTheTitleThenStoresKeys() {
            var (station, keypads) = Connect("/dev/ttyUSB73", Answers);
            using (station) {
                SignIn(keypads, 1, 2, 4, 5);
                // A title that GB2312 cannot encode throws and starts no vote.
                Assert.ThrowsAny<Exception>(() => keypads.StartCollect(2, true, false, "한"));
                // Gives any vote the failed call might have started time to reach the station
                // before checking that it heard none.
                Thread.Sleep(500);
                Assert.DoesNotContain("poll vote after title", station.Heard);
                station.SetAnswer("3=2");
                keypads.StartCollect(2, true, false, "会议 Vote1");
                AssertVotes(keypads);
                Assert.Contains("title: 会议 Vote1", station.Heard);
            }
        }

        [Fact]
        public void ReassemblyTakesAFrameAfterAStrayByte() {
            // Built with no port, since only its private helpers are used.
            var keypads = new SerialPortClass();
            MethodInfo crc = typeof(SerialPortClass).GetMethod("CyclicalRedundancyCheckOne", BindingFlags.NonPublic | BindingFlags.Instance);
            MethodInfo reassemble = typeof(SerialPortClass).GetMethod("getByteByCyclicalRedundancyCheck", BindingFlags.NonPublic | BindingFlags.Instance);
            // A 17-byte reply as the station's Key builds it: header 62 05, AA at 2, key A2 at 5
            // and keypad id 4 in bytes 7 and 8.
            var frame = new byte[17];
            frame[0] = 0x62;
            frame[1] = 0x05;
            frame[2] = 0xaa;
            frame[5] = 0xa2;
            frame[8] = 4;
            crc.Invoke(keypads, new object[] { frame, true });
            var read = new byte[18];
            read[0] = 0x33;
            frame.CopyTo(read, 1);
            // Reading 18 bytes for a 17-byte frame, the frame must be found at offset 1, past the
            // stray 33.
            Assert.Equal(frame, (byte[])reassemble.Invoke(keypads, new object[] { read, (byte)0x62, (byte)0x05, 17 }));
            // A header whose frame fails the CRC is passed over for the valid frame at the end,
            // and a later read with no frame gives nothing, not the frame before.
            read = new byte[19];
            read[0] = 0x62;
            read[1] = 0x05;
            frame.CopyTo(read, 2);
            Assert.Equal(frame, (byte[])reassemble.Invoke(keypads, new object[] { read, (byte)0x62, (byte)0x05, 17 }));
            Assert.Empty((byte[])reassemble.Invoke(keypads, new object[] { new byte[18], (byte)0x62, (byte)0x05, 17 }));
        }
    }
}
