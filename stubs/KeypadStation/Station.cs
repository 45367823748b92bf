// Stand-in for the voting keypad base station and its keypads, a device this machine lacks; it is
// not the device. It opens a pseudo-terminal, links the slave end under the path it is given
// (e.g. /dev/ttyUSB90) and answers the frames that SerialPortClass writes, as that class builds
// and parses them. Keypads are given as "ID=ANSWER": an empty answer is a keypad switched on that
// has pressed nothing; a digit is a key, a decimal number such as 12.34 a score, six hex digits the
// three election bytes. A keypad whose answer doesn't fit a poll, and any id not held, gets no reply.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace KeypadStation {
    public class Station : IDisposable {
        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern int ptsname_r(int fd, byte[] name, nint length);
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc")] static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc")] static extern nint write(int fd, byte[] buffer, nint count);
        [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc")] static extern int poll(ref PollFd fds, nuint count, int timeout);
        struct PollFd { public int fd; public short events; public short revents; }

        const int O_RDWR = 2, O_NOCTTY = 0x100, POLLIN = 1;

        readonly int master;
        readonly string link;
        readonly TextWriter log;
        readonly Dictionary<int, string> keypads = new Dictionary<int, string>();
        readonly List<string> heard = new List<string>();
        readonly Encoding gb2312;
        string lastKind;
        volatile bool stopped;

        /// <summary>Opens the pseudo-terminal, links it under linkPath and starts answering.</summary>
        public Station(string linkPath, TextWriter log = null) {
            // Not registered for the process, so the library's own registration is what it relies on.
            gb2312 = CodePagesEncodingProvider.Instance.GetEncoding("GB2312");
            this.log = log;
            link = linkPath;
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0) {
                throw new IOException("no pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            }
            var name = new byte[128];
            ptsname_r(master, name, name.Length);
            string slaveName = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
            // The slave end stays open here, so the library's close and reopen doesn't hang up the link.
            int slave = open(slaveName, O_RDWR | O_NOCTTY);
            var termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);
            File.Delete(link);
            File.CreateSymbolicLink(link, slaveName);
            Say("station on " + link + " (" + slaveName + ")");
            new Thread(Run) { IsBackground = true }.Start();
        }

        /// <summary>Lines said so far, one each time what arrives changes kind.</summary>
        public string[] Heard {
            get { lock (heard) { return heard.ToArray(); } }
        }

        /// <summary>Sets a keypad's answer from "ID=ANSWER".</summary>
        public void SetAnswer(string idAnswer) {
            int at = idAnswer.IndexOf('=');
            lock (keypads) {
                keypads[int.Parse(idAnswer.Substring(0, at))] = idAnswer.Substring(at + 1).Trim();
            }
        }

        /// <summary>
        /// Removes the link and stops answering. The pseudo-terminal stays open, and what is written
        /// to it is still read and dropped, until the process exits: a SerialPortClass that still
        /// holds the port goes on writing, and on a closed terminal each of its writes would block a
        /// pool thread until its timeout, starving every other one in the process.
        /// </summary>
        public void Dispose() {
            stopped = true;
            File.Delete(link);
        }

        void Say(string line) {
            lock (heard) { heard.Add(line); }
            log?.WriteLine(line);
        }

        void Run() {
            var pending = new List<byte>();
            var chunk = new byte[4096];
            var pollFd = new PollFd { fd = master, events = POLLIN };
            while (true) {
                pollFd.revents = 0;
                if (poll(ref pollFd, 1, -1) <= 0) {
                    continue;
                }
                int count = (int)read(master, chunk, chunk.Length);
                if (stopped) {
                    continue;
                }
                for (int i = 0; i < count; i++) {
                    pending.Add(chunk[i]);
                }
                int used;
                while (pending.Count > 0 && (used = Take(pending)) > 0) {
                    pending.RemoveRange(0, used);
                }
            }
        }

        /// <summary>Length of the frame that starts the bytes, 0 while unknown, -1 for no frame.</summary>
        static int FrameLength(List<byte> b) {
            if (b.Count < 2) {
                return 0;
            }
            if (b[0] == 0x46) {
                return b[1] == 0x01 ? 10 : b[1] == 0x05 ? 15 : -1;
            }
            if (b[0] >= 0x41 && b[0] <= 0x44) {
                return b[1] == 0x05 ? 15 : -1;
            }
            if (b[0] != 0xfa || b[1] != 0x05) {
                return -1;
            }
            if (b.Count < 6) {
                return 0;
            }
            switch (b[2]) {
                case 0xa3: case 0xa5: return 10;
                case 0xaf: return 9;
                case 0xab: return b[3] + 6;
                case 0xa1: return b[5] + 8;
                default: return -1;
            }
        }

        /// <summary>Answers the frame at the start of the bytes; gives how many bytes it used, 0 to wait.</summary>
        int Take(List<byte> pending) {
            int length = FrameLength(pending);
            if (length == 0 || (length > 0 && pending.Count < length)) {
                return 0;
            }
            if (length < 0) {
                return 1;
            }
            byte[] f = pending.GetRange(0, length).ToArray();
            if (f[0] == 0x46 && f[1] == 0x01) {
                if (f.Take(9).Sum(x => x) % 256 != f[9]) {
                    return 1;
                }
                Kind("config query");
                byte[] reply = { 0xfc, 0x05, 0x00, 0x00, 0x00 };
                reply[4] = (byte)reply.Take(4).Sum(x => x);
                write(master, reply, reply.Length);
                return length;
            }
            if (!Crc(f, false)) {
                return 1;
            }
            switch (f[0]) {
                case 0x46: Kind("close"); break;
                case 0x42: Key(f, "poll vote", 0x62, 0xa0); break;
                case 0x44: Key(f, "poll one-key vote", 0x64, 0xc0); break;
                case 0x43: Key(f, "poll examine", 0x63, 0xa0); break;
                case 0x41: Score(f); break;
                default:
                    if (f[2] == 0xaf) {
                        Kind(f[4] == 0x01 ? "sign-in ended" : "sign-in started");
                    } else if (f[2] == 0xab) {
                        Kind("title: " + Text(f, 4, 4 + f[3] - 1));
                    } else if (f[2] == 0xa1) {
                        Kind("election: " + f[3] + " choose " + f[4] + ": " + Names(f));
                    } else {
                        Poll(f);
                    }
                    break;
            }
            return length;
        }

        void Kind(string kind) {
            if (kind != lastKind) {
                lastKind = kind;
                Say(kind);
            }
        }

        string Answer(int id) {
            lock (keypads) {
                return keypads.TryGetValue(id, out string answer) ? answer : null;
            }
        }

        /// <summary>Polls FA 05 A3 (sign-in with code 42, election with 82) and FA 05 A5 (vote after a title).</summary>
        void Poll(byte[] f) {
            int id = f[3] * 256 + f[4];
            string answer = Answer(id);
            byte[] reply = null;
            if (f[2] == 0xa5) {
                Kind("poll vote after title");
                if (answer != null && Regex.IsMatch(answer, "^[0-9]$")) {
                    reply = new byte[11];
                    reply[7] = (byte)(answer[0] - '0');
                }
            } else if (f[7] == 0x82) {
                Kind("poll election");
                if (answer != null && Regex.IsMatch(answer, "^[0-9A-Fa-f]{6}$")) {
                    reply = new byte[15];
                    reply[7] = 0x05;
                    Convert.FromHexString(answer).CopyTo(reply, 8);
                }
            } else {
                Kind("poll sign-in");
                if (answer != null) {
                    reply = new byte[15];
                    reply[7] = (byte)(answer == "" ? 0x4e : 0x01);
                }
            }
            if (reply != null) {
                reply[0] = 0xfb;
                reply[1] = 0x01;
                reply[2] = f[2];
                reply[3] = f[3];
                reply[4] = f[4];
                Send(reply);
            }
        }

        /// <summary>15-byte key polls: answers 17 bytes with the key at 5 and the id at 7 and 8.</summary>
        void Key(byte[] f, string kind, byte header, byte keyBase) {
            Kind(kind);
            string answer = Answer(f[2] * 256 + f[3]);
            if (answer == null || !Regex.IsMatch(answer, "^[0-9]$")) {
                return;
            }
            byte[] reply = Reply17(f, header);
            reply[2] = 0xaa;
            reply[5] = (byte)(keyBase + answer[0] - '0');
            Send(reply);
        }

        /// <summary>Evaluate poll: the score's eight BCD digits in bytes 2 to 5, its decimals in byte 6.</summary>
        void Score(byte[] f) {
            Kind("poll evaluate");
            string answer = Answer(f[2] * 256 + f[3]);
            if (answer == null || !Regex.IsMatch(answer, @"^[0-9]+(\.[0-9]+)?$") || answer.Replace(".", "").Length > 8) {
                return;
            }
            int point = answer.IndexOf('.');
            string digits = answer.Replace(".", "").PadLeft(8, '0');
            byte[] reply = Reply17(f, 0x61);
            Convert.FromHexString(digits).CopyTo(reply, 2);
            reply[6] = (byte)(point < 0 ? 0 : answer.Length - point - 1);
            Send(reply);
        }

        static byte[] Reply17(byte[] f, byte header) {
            var reply = new byte[17];
            reply[0] = header;
            reply[1] = 0x05;
            reply[7] = f[2];
            reply[8] = f[3];
            return reply;
        }

        void Send(byte[] reply) {
            Crc(reply, true);
            write(master, reply, reply.Length);
        }

        /// <summary>Text in the keypads' framing: AA and a byte for single-byte characters, GB2312 pairs otherwise.</summary>
        string Text(byte[] f, int from, int to) {
            var text = new StringBuilder();
            for (int i = from; i + 1 < to; i += 2) {
                if (f[i] == 0xaa) {
                    char lower = (char)(f[i + 1] - 129);
                    text.Append(char.IsLower(lower) ? lower : (char)(f[i + 1] - 128));
                } else {
                    text.Append(gb2312.GetString(f, i, 2));
                }
            }
            return text.ToString();
        }

        /// <summary>The candidate names, each ended by 55, up to the 53 trailer.</summary>
        string Names(byte[] f) {
            var names = new List<string>();
            int start = 6;
            for (int i = 6; i < f.Length - 3; i += 2) {
                if (f[i] == 0x55) {
                    names.Add(Text(f, start, i));
                    start = i + 1;
                    i--;
                }
            }
            return string.Join(", ", names);
        }

        /// <summary>CRC-16, polynomial A001 from FFFF over all but the last two bytes, high byte first.</summary>
        static bool Crc(byte[] f, bool seal) {
            int crc = 0xffff;
            for (int i = 0; i < f.Length - 2; i++) {
                crc ^= f[i];
                for (int j = 0; j < 8; j++) {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xa001 : crc >> 1;
                }
            }
            if (seal) {
                f[f.Length - 2] = (byte)(crc >> 8);
                f[f.Length - 1] = (byte)crc;
            }
            return f[f.Length - 2] == (byte)(crc >> 8) && f[f.Length - 1] == (byte)crc;
        }
    }
}
