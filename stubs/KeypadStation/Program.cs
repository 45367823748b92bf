// Starts the keypad station stand-in (see Station.cs): KeypadStation LINK [ID=ANSWER ...], then more
// ID=ANSWER lines on standard input, as keypads press later. The link is removed at exit.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace KeypadStation {
    static class Program {
        static int Main(string[] args) {
            if (args.Length < 1) {
                Console.Error.WriteLine("usage: KeypadStation LINK [ID=ANSWER ...]");
                return 2;
            }
            var station = new Station(args[0], Console.Out);
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, signal => station.Dispose());
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => station.Dispose());
            for (int i = 1; i < args.Length; i++) {
                station.SetAnswer(args[i]);
            }
            string line;
            while ((line = Console.ReadLine()) != null) {
                if (line.Contains('=')) {
                    station.SetAnswer(line);
                }
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
