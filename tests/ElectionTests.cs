using System;
using Xunit;
using static SerialPortClassLibrary.Tests.Keypads;

namespace SerialPortClassLibrary.Tests {
    public class ElectionTests {
        [Fact]
        public void ElectionDownloadsTheListThenStoresChoiceBytes() {
            var (station, keypads) = Connect("/dev/ttyUSB74", "1=010203", "2=", "3=0A0B0C");
            using (station) {
                SignIn(keypads, 1, 3);
                // Keypad 2 gets a key only after sign-in, where its empty answer left it unsigned,
                // so its bytes must not be stored.
                station.SetAnswer("2=040506");
                // A list of a single name sends no list.
                keypads.StartCollect(3, new[] { "Wang Wei" }, 1);
                Until(() => keypads.VoteState == "开始选举");
                keypads.EndCollect(3);
                Assert.DoesNotContain(station.Heard, line => line.StartsWith("election"));
                // A name that GB2312 cannot encode throws instead of starting without the list.
                Assert.ThrowsAny<Exception>(() => keypads.StartCollect(3, new[] { "한", "李四" }, 1));

                keypads.StartCollect(3, new[] { "张三", "李四", "Wang" }, 2);
                Until(keypads, "IsVote", 1, 3);
                Assert.Contains("election: 3 choose 2: 张三, 李四, Wang", station.Heard);
                // The station copies the six hex digits 010203 into its reply as the bytes 1, 2,
                // 3.
                Assert.Equal(new byte[] { 1, 2, 3 }, keypads.KeyPressInformation.Rows[0]["VoteData"]);
                Assert.Equal(new byte[] { 10, 11, 12 }, keypads.KeyPressInformation.Rows[2]["VoteData"]);
                Assert.Equal("0", Cell(keypads, 2, "IsVote"));
                Assert.Equal("开始选举", keypads.VoteState);
            }
        }
    }
}
