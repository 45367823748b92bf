using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using KeypadStation;
using SerialPortClassLibrary;
using Xunit;

namespace SerialPortClassLibrary.Tests {
    /// <summary>Joins the library to the station stand-in on a link of the test's own.</summary>
    static class Keypads {
        public static (Station, SerialPortClass) Connect(string link, params string[] answers) {
            var station = new Station(link);
            foreach (string answer in answers) {
                station.SetAnswer(answer);
            }
            return (station, new SerialPortClass(link));
        }

        /// <summary>Polls until the condition holds, up to a generous deadline.</summary>
        public static void Until(Func<bool> condition) {
            var clock = Stopwatch.StartNew();
            while (!condition()) {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(90), "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>Polls until the column holds 1 in each keypad's row.</summary>
        public static void Until(SerialPortClass keypads, string column, params int[] ids) {
            Until(() => ids.All(id => Cell(keypads, id, column) == "1"));
        }

        public static string Cell(SerialPortClass keypads, int id, string column) {
            return keypads.KeyPressInformation.Rows[id - 1][column].ToString();
        }

        /// <summary>Signs the keypads in and ends the sign-in.</summary>
        public static void SignIn(SerialPortClass keypads, params int[] ids) {
            keypads.StartCollect(1);
            Until(keypads, "IsSignIn", ids);
            keypads.EndCollect(1);
        }
    }
}
