/*
 * Polls up to 40 devices over one serial port and gathers their answers in a DataTable, one row
 * per device id. Construction opens the port and starts a 60 ms timer that repeats a configuration
 * query until the receive handler accepts a sum-checked reply. StartCollect sets a mode flag and
 * pollIndex, which the timer treats as a countdown through preparation phases below zero and then
 * as the row to poll, 0 to 40. The receive handler reassembles CRC-checked replies and records
 * results in the row matching their id. EndCollect ends a mode; CloseMachine switches the timer to
 * a closing frame.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Data;
using System.Timers;

namespace SerialPortClassLibrary {
    /// <summary>
    /// All protocol state lives in instance fields shared by three threads. The caller's thread
    /// runs the public methods. System.Timers.Timer raises Elapsed on thread-pool threads, and a
    /// tick can overlap the next one if it runs long. SerialPort raises DataReceived on its own
    /// thread. pollIndex, the mode flags, commandWriteOne, saveByte and the table are read and
    /// written from all of them.
    /// </summary>
    public class SerialPortClass {
        #region 定义串口变量。

        /// <summary>
        /// Stays null when the name passed in is not listed by SerialPort.GetPortNames; every
        /// public method except CloseMachine checks it before doing anything. It is opened at 19200
        /// baud, 8 data bits, no parity and one stop bit.
        /// </summary>
        SerialPort serialPortOne;

        /// <summary>
        /// 定时器。
        /// </summary>
        System.Timers.Timer timerOne;

        /// <summary>
        /// 发送命令字节数组。
        /// </summary>
        byte[] commandWriteOne;

        /// <summary>
        /// 接受命令字节数组。
        /// </summary>
        byte[] commandReadOne;

        /// <summary>
        /// 投票器是否配置好。
        /// </summary>
        bool configuring = false;

        /// <summary>
        /// 是否开始签到。
        /// </summary>
        bool startSignIn = false;
        /// <summary>
        /// 是否已经签到过。
        /// </summary>
        bool IsSignIn = true;
        /// <summary>
        /// 是否结束签到。
        /// </summary>
        bool IsEndSignIn = false;

        /// <summary>
        /// 是否开始投票。
        /// </summary>
        bool startVote = false;

        /// <summary>
        /// 是否开始选举。
        /// </summary>
        bool startElection = false;

        /// <summary>
        /// 是否开始评定。
        /// </summary>
        bool startExamine = false;

        /// <summary>
        /// 是否开始评分。
        /// </summary>
        bool startEvaluate = false;

        /// <summary>
        /// 是否关闭投票。
        /// </summary>
        bool closeMachine = false;

        /// <summary>
        /// 该软件是否是个人投票器，没有签到等相关的操作。
        /// </summary>
        bool IsOneKey = false;

        /// <summary>
        /// Copied from StartCollect's IsDownLoadTitle. In both the timer and the receive handler it
        /// chooses between two vote paths. When false, the vote uses the 15-byte 0x42/0x44 poll
        /// with 17-byte replies. When true, the title is downloaded first, then polling uses the
        /// 10-byte 0xa5 frame with 11-byte replies.
        /// </summary>
        bool IsDownloadTitle = false;

        /// <summary>
        /// 当前进行的是第几个操作。
        /// </summary>
        int rowIndex = -1;

        /// <summary>
        /// 当前进行的命令的第几位。
        /// </summary>
        int pollIndex = 0;

        /// <summary>
        /// 超时时间。
        /// </summary>
        int timerInterval = 60;

        /// <summary>
        /// 投票器数量。
        /// </summary>
        int voteMachineCount = 40;

        /// <summary>
        /// Written as byte 1 of every frame the timer sends except the configuration query, which
        /// has 0x01 there. It is also the second header byte expected on vote, examine and evaluate
        /// replies. Sign-in, election and post-download vote replies are matched on 0xfb, 0x01
        /// instead.
        /// </summary>
        byte addressCode = 5;

        /// <summary>
        /// Sent as the low byte, with 0 as the high byte, wherever a poll frame carries no row id.
        /// That covers the extra step after the last row, and the echo slot when the previous row's
        /// flag is not set. Read back through getRowIndex it is id 0*256+127 = 127, which the
        /// constructor's rows 1 to 40 do not hold.
        /// </summary>
        byte max = 127;

        /// <summary>
        /// Status text written only by the timer at the start of a phase: pollIndex -100 for
        /// sign-in, -199 for a download, and 0 when polling begins. Callers read it through
        /// VoteState.
        /// </summary>
        string voteState;

        /// <summary>
        /// Partial-frame buffer shared by every reply type. getByteByCyclicalRedundancyCheck sizes
        /// it to the expected frame length and fills it from a header found near the end of a read.
        /// It completes the frame from the next read that is exactly one frame long. After a frame
        /// is completed or rejected it is replaced with an empty array.
        /// </summary>
        byte[] saveByte;

        /// <summary>
        /// Number of bytes of a partial frame already held in saveByte; zero means no partial frame
        /// is waiting to be completed.
        /// </summary>
        int saveIndex;

        /// <summary>
        /// 投票的时候一些按键的信息。
        /// </summary>
        public System.Data.DataTable KeyPressInformation {
            // Column 0 holds the id as text, column 1 the sign-in flag, and column 2 a flag set
            // when a result arrives. Column 3 holds the result: a text code, a three-byte array or
            // a double score, depending on the mode. The timer, the receive handler and EndCollect
            // index rows 0 to voteMachineCount-1 by position, so a table assigned through the
            // setter needs at least that many rows in this column order.
            get {
                return keyPressInformation;
            }
            set {
                keyPressInformation = value;
            }
        }

        public string VoteState {
            get {
                return voteState;
            }
            set {
                voteState = value;
            }
        }

        /// <summary>
        /// Created with no columns. Only the constructor that takes a port name adds the columns
        /// and the 40 rows, so an object made with the parameterless constructor exposes an empty
        /// table.
        /// </summary>
        System.Data.DataTable keyPressInformation =
            new System.Data.DataTable("KeyPressData");

        #endregion

        #region 初始化串口设备。

        /// <summary>
        /// 初始化串口的默认参数。
        /// </summary>
        public SerialPortClass() {
        }
        /// <summary>
        /// 初始化串口，带串口端口。
        /// </summary>
        /// <param name="_PortNameOne">串口端口。</param>
        public SerialPortClass(string _PortNameOne) {
            // Registers the code-page provider so Encoding.GetEncoding("GB2312") can be resolved
            // on runtimes that build in only Unicode encodings. getVoteTitle and getElectionList
            // both depend on it, and it runs before the port is opened.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Opens the port and starts the timer before the table has columns. The early ticks
            // only send the configuration query or the idle frame, and neither touches the table.
            // Polling needs a StartCollect call, which can come only after this constructor
            // returns. If the port is missing, the rows below are still created.
            InitializeSerialPort(_PortNameOne);
            keyPressInformation.Columns.Add("VoteMachineId", typeof(string));
            keyPressInformation.Columns.Add("IsSignIn", typeof(string));
            keyPressInformation.Columns.Add("IsVote", typeof(string));
            keyPressInformation.Columns.Add("VoteData", typeof(object));
            // Adds voteMachineCount rows holding ids 1 to 40. Column 0 is typed string, so each id
            // is stored as text, and getRowIndex compares it as text. Reply bytes 0x00, 0x05
            // therefore give "5" and row index 4. The other three cells start at 0, meaning not
            // signed in, no result flag and no result.
            for (int i = 1; i <= voteMachineCount; i++) {
                KeyPressInformation.Rows.Add(i,0,0,0);
            }
        }
        /// <summary>
        /// 界面初始化。
        /// </summary>
        /// <param name="PortNameOne">串口名称。</param>
        protected void InitializeSerialPort(string PortNameOne) {
            // A name the system does not report leaves serialPortOne and timerOne null without an
            // error, so later StartCollect and EndCollect calls do nothing.
            if(!IsPort(PortNameOne)) {
                return;
            }
            //初始化串口。
            try {
                serialPortOne = new SerialPort(PortNameOne, 19200,Parity.None,8,StopBits.One);
                // Both timeouts equal the 60 ms tick, so a blocked write gives up at about the
                // time the next tick is due. The download phases in the timer raise both for
                // longer frames and restore them afterwards.
                serialPortOne.ReadTimeout = timerInterval;
                serialPortOne.WriteTimeout = timerInterval;
                // The handler runs on a SerialPort event thread, not on the caller's thread or the
                // timer's. It fires when at least ReceivedBytesThreshold bytes are waiting, and
                // the timer changes that threshold to match the reply size of each mode.
                serialPortOne.DataReceived +=
                    new SerialDataReceivedEventHandler(serialPortOne_DataReceived);
                // A SerialPort that has just been constructed is closed, so the Open branch is the
                // one taken here. Both branches clear stale bytes before the first configuration
                // query is written.
                if(!serialPortOne.IsOpen) {
                    serialPortOne.Open();
                    serialPortOne.DiscardInBuffer();
                    serialPortOne.DiscardOutBuffer();
                }else {
                    serialPortOne.DiscardInBuffer();
                    serialPortOne.DiscardOutBuffer();
                }
                
            } catch {
                // When setup fails, the port is closed and an exception is thrown, so configuring
                // stays false and no timer is created. Every public method then returns early
                // because timerOne is null.
                CloseSerialPort(serialPortOne);
                throw new Exception("串口" + PortNameOne + "设置错误！");
            }
            // configuring set true makes the timer send the configuration query until a valid 0xFC
            // reply clears it. No mode command is sent before that reply arrives.
            configuring = true;
            // AutoReset is left at its default, so Elapsed repeats every Interval. Inside this
            // class the timer is only stopped briefly to change Interval around a download.
            timerOne = new System.Timers.Timer();
            timerOne.Interval = timerInterval;

            timerOne.Elapsed += new ElapsedEventHandler(timerOne_Elapsed);
            timerOne.Start();
        }

        #endregion

        #region 方法。
        /// <summary>
        /// 开始采集数据。
        /// </summary>
        /// <param name="CollectMode">方式。</param>
        public void StartCollect(int CollectMode) {
            // closeMachine is cleared before the null checks, so the timer leaves the
            // closing-frame branch even when this call then returns early.
            closeMachine = false;
            if(serialPortOne == null || timerOne == null) {
                return;
            }
            // Reopens a port that was left closed, for example after a reopen in a download phase
            // failed. If Open fails, no mode is started and the caller gets no error.
            if(!serialPortOne.IsOpen) {
                try {
                    serialPortOne.Open();
                    serialPortOne.DiscardInBuffer();
                    serialPortOne.DiscardOutBuffer();
                } catch {
                    return;
                }
            } else {
                serialPortOne.DiscardInBuffer();
                serialPortOne.DiscardOutBuffer();
            }
            // Only modes 1, 4 and 5 change state here; other values just clear buffers and reset
            // rowIndex. Mode 1 starts pollIndex at -100, giving 100 ticks of the 0xaf start frame
            // before polling, about 6 seconds at 60 ms. Modes 4 and 5 poll from the first tick.
            // Mode flags set earlier are not cleared, so an earlier mode keeps running alongside
            // the new one.
            if(CollectMode == 1) {
                startSignIn = true;
                pollIndex = -100;
            }else if(CollectMode == 4) {
                startExamine = true;
                pollIndex = 0;
            }else if(CollectMode == 5) {
                startEvaluate = true;
                pollIndex = 0;
            }
            rowIndex = -1;
        }
        /// <summary>
        /// 开始采集数据。
        /// </summary>
        /// <param name="CollectMode">方式。</param>
        /// <param name="IsDownLoadTitle">投票器在处理投票的时候，是否要下载投票标题。</param>
        /// <param name="IsOneKey">是一键通版本还是个人投票器版本。</param>
        /// <param name="VoteTitle">投票标题。</param>
        public void StartCollect(int CollectMode, bool IsDownLoadTitle ,bool IsOneKey ,string VoteTitle) {
            // Same opening steps as the single-argument overload. Only mode 2 changes state: other
            // values just reopen the port and clear buffers.
            closeMachine = false;
            if(serialPortOne == null || timerOne == null) {
                return;
            }
            if(!serialPortOne.IsOpen) {
                try {
                    serialPortOne.Open();
                    serialPortOne.DiscardInBuffer();
                    serialPortOne.DiscardOutBuffer();
                } catch {
                    return;
                }
            } else {
                serialPortOne.DiscardInBuffer();
                serialPortOne.DiscardOutBuffer();
            }
            // Without a download, polling starts at row 0 on the next tick. With a download,
            // pollIndex -200 starts the phased sequence in the timer. IsDownloadTitle also
            // switches the receive handler from 17-byte to 11-byte replies.
            if(CollectMode == 2) {
                if(!IsDownLoadTitle) {
                    pollIndex = 0;
                }else {
                    commandWriteOne = getVoteTitle(VoteTitle);
                    // The title command is built now and sent again on every download tick until
                    // pollIndex reaches -1. A title that cannot be encoded throws before the vote
                    // starts.
                    pollIndex = -200;
                }
                startVote = true;
                IsDownloadTitle = IsDownLoadTitle;
                // IsOneKey selects frame head 0x44 and reply head 0x64 with key codes 0xc1 to
                // 0xc3. When false, they are 0x42, 0x62 and 0xa1 to 0xa3. The flag only matters on
                // the path without a title download.
                this.IsOneKey = IsOneKey;
                rowIndex = -1;
            }
        }
        /// <summary>
        /// 开始采集数据。
        /// </summary>
        /// <param name="CollectMode">方式。</param>
        /// <param name="VoteOption">选举表决的名单。</param>
        /// <param name="OptionCount">当前选中的人员数量。</param>
        public void StartCollect(int CollectMode, string[] VoteOption,int OptionCount) {
            closeMachine = false;
            if(serialPortOne == null || timerOne == null) {
                return;
            }
            if(!serialPortOne.IsOpen) {
                try {
                    serialPortOne.Open();
                    serialPortOne.DiscardInBuffer();
                    serialPortOne.DiscardOutBuffer();
                } catch {
                    return;
                }
            } else {
                serialPortOne.DiscardInBuffer();
                serialPortOne.DiscardOutBuffer();
            }
            if(CollectMode == 3) {
                int ElectionCount=VoteOption.Length;
                // The list has the form count*OptionCount*name1@name2@...@nameN, which
                // getElectionList splits apart again. For example, VoteOption {"Li", "Wang"} with
                // OptionCount 1 gives "2*1*Li@Wang". A null VoteOption throws on Length before any
                // state changes.
                string electionList = ElectionCount + "*" + OptionCount+"*";
                for(int i = 0;i< ElectionCount;i++) {
                    if(i==ElectionCount-1) {
                        electionList+= VoteOption[i];
                    } else {
                        electionList = electionList +VoteOption[i]+ "@";
                    }
                    
                }
                // getElectionList returns an empty array if the list fails its checks, for example
                // with a single candidate or a name containing '*'. The election still starts, and
                // the download ticks then write zero bytes at the normal 60 ms period, since 0/2 +
                // 60 = 60.
                commandWriteOne = getElectionList(electionList);
                startElection = true;
                // A value of -200 starts the download phase in the timer: reopen the port with
                // longer timeouts, send the list repeatedly while pollIndex counts up to -2,
                // restore the timeouts at -1, then poll from 0.
                pollIndex = -200;
                rowIndex = -1;
            }
        }

        /// <summary>
        /// 投票器下载显示内容。
        /// </summary>
        /// <param name="VoteTitle">投票题目。</param>
        /// <returns>下载投票题目的指令。</returns>
        private byte[] getVoteTitle(string VoteTitle) {
            // Frame for a title of n characters: 0xfa, addressCode, 0xab, then byte 3 holds 2n+1.
            // The characters follow from index 4, two bytes each, then 0x55, then two CRC bytes:
            // 2n+7 bytes in all. "AB" gives 11 bytes with 5 in byte 3. Convert.ToByte throws for
            // 128 or more characters, because 2*128+1 = 257. An empty title gives a 7-byte frame.
            int byteLength = VoteTitle.Length * 2 + 7;
            byte[] byteData = new byte[byteLength];
            byteData[0] = 0xfa;
            byteData[1] = addressCode;
            byteData[2] = 0xab;
            byteData[3] = Convert.ToByte(byteLength - 6);
            // index starts at 3 and moves by 2 before each character is written, so character i
            // fills bytes 2i+4 and 2i+5.
            int index = 3;
            char[] charData = VoteTitle.ToCharArray();
            for(int i = 0; i < charData.Length; i++) {
                index = index + 2;
                // Characters in these categories are sent as the prefix 0xaa followed by their
                // first GB2312 byte plus 128. 'A' (0x41) becomes 0xaa 0xC1, and '1' (0x31) becomes
                // 0xaa 0xB1. The byte cast wraps the sum when that GB2312 byte is 128 or more.
                if(char.IsPunctuation(charData[i])
                    || char.IsDigit(charData[i])
                    || char.IsUpper(charData[i])
                    || char.IsWhiteSpace(charData[i])
                    || char.IsSeparator(charData[i])
                    || char.IsSymbol(charData[i])) {
                    byte[] b = Encoding.GetEncoding("GB2312").GetBytes(new char[] { charData[i] });
                    byteData[index - 1] = 0xaa;
                    byteData[index] = (byte)(b[0] + 128);
                } else if(char.IsLower(charData[i])) {
                    byte[] b = Encoding.GetEncoding("GB2312").GetBytes(new char[] { charData[i] });
                    byteData[index - 1] = 0xaa;
                    byteData[index] = (byte)(b[0] + 129);
                } else {
                    byte[] b = Encoding.GetEncoding("GB2312").GetBytes(new char[] { charData[i] });
                    byteData[index - 1] = b[0];
                    byteData[index] = b[1];
                }
            }
            // After the loop, index points at the last character's second byte, or stays at 3 for
            // an empty title, so 0x55 goes right after the text. The last two bytes are not part
            // of the CRC input and are overwritten with the CRC.
            index = index + 1;
            byteData[index] = 0x55;
            byteData[byteLength - 2] = 0;
            byteData[byteLength - 1] = 0;
            byteData = CyclicalRedundancyCheckOne(byteData, true);
            return byteData;
        }
        /// <summary>
        /// 投票器下载选举名单
        /// </summary>
        /// <param name="electionList">要选举的人员名单。</param>
        /// <returns>下载选举名单的指令。</returns>
        private byte[] getElectionList(string electionList) {
            // Returns an empty array unless three checks pass: the string is longer than 7
            // characters, it splits on '*' into exactly three parts, and the third part holds at
            // least two '@'-separated names. Frame: 0xfa, addressCode, 0xa1, the candidate count,
            // the count to choose, then length-8. Each name follows as two bytes per character and
            // a 0x55, then 0x53 and two CRC bytes.
            if(electionList.Length > 7) {
                string[] parts = electionList.Split('*');
                if(parts.Length == 3) {
                    string[] names = parts[2].Split('@');
                    if(names.Length > 1) {
                        // length starts at 9, covering the six header bytes, the 0x53 byte and the
                        // two CRC bytes. It then adds 2 per character and 1 per name for its 0x55.
                        // "2*1*Li@Wang" gives 9 + 5 + 9 = 23 bytes, with 2, 1 and 15 in bytes 3 to
                        // 5. An empty name still adds its 0x55.
                        int length = 9;
                        for(int i = 0; i < names.Length; i++) {
                            char[] nameChars = names[i].ToCharArray();
                            for(int j = 0; j < nameChars.Length; j++) {
                                length = length + 2;
                            }
                            length = length + 1;
                        }
                        byte[] byteData = new byte[length];
                        byteData[0] = 0xfa;
                        byteData[1] = addressCode;
                        byteData[2] = 0xa1;
                        // The candidate count and the number that may be chosen must each fit
                        // in one byte, and the encoded list length must be at most 255 plus 8.
                        // Otherwise Convert throws, and the error reaches the caller before the
                        // election starts.
                        byteData[3] = Convert.ToByte(parts[0]);
                        byteData[4] = Convert.ToByte(parts[1]);
                        byteData[5] = Convert.ToByte(length - 8);
                        // index starts at 5, so the first name's first character fills bytes 6 and
                        // 7. Characters are encoded the same way as in getVoteTitle, and each
                        // name's 0x55 sits right after its last character.
                        int index = 5;
                        for(int i = 0; i < names.Length; i++) {
                            char[] nameChars = names[i].ToCharArray();
                            for(int j = 0; j < nameChars.Length; j++) {
                                index = index + 2;
                                if(char.IsPunctuation(nameChars[j])
                                    || char.IsDigit(nameChars[j])
                                    || char.IsUpper(nameChars[j])
                                    || char.IsWhiteSpace(nameChars[j])
                                    || char.IsSeparator(nameChars[j])
                                    || char.IsSymbol(nameChars[j])) {
                                    byte[] b = Encoding.GetEncoding("GB2312").GetBytes(new char[] { nameChars[j] });
                                    byteData[index - 1] = 0xaa;
                                    byteData[index] = (byte)(b[0] + 128);
                                } else if(char.IsLower(nameChars[j])) {
                                    byte[] b = Encoding.GetEncoding("GB2312").GetBytes(new char[] { nameChars[j] });
                                    byteData[index - 1] = 0xaa;
                                    byteData[index] = (byte)(b[0] + 129);
                                } else {
                                    byte[] b = Encoding.GetEncoding("GB2312").GetBytes(new char[] { nameChars[j] });
                                    byteData[index - 1] = b[0];
                                    byteData[index] = b[1];
                                }
                            }
                            index = index + 1;
                            byteData[index] = 0x55;
                        }
                        // The last 0x55 lands at length-4, so 0x53 follows it directly and the CRC
                        // takes the final two bytes.
                        byteData[length - 3] = 0x53;
                        byteData[length - 2] = 0;
                        byteData[length - 1] = 0;
                        byteData = CyclicalRedundancyCheckOne(byteData, true);
                        return byteData;
                    }
                }
            }
            return new byte[0];
        }
        /// <summary>
        /// 数据校验。
        /// </summary>
        /// <param name="crcData">要校验的数据。</param>
        /// <returns></returns>
        private byte[] CyclicalRedundancyCheckOne(byte[] crcData, bool IsSend) {
            // CrcHi and CrcLo together act as one 16-bit register, CrcHi high, starting at 0xFFFF.
            // Each of the eight steps per byte shifts the register right by one bit. When the bit
            // shifted out was 1, it XORs in 0xA001 (Temp_MSB 0xa0, Temp_LSB 0x01). The last two
            // bytes are excluded, so frames carry two trailing slots. With only those two bytes,
            // the loop never runs and the result is 0xFF, 0xFF.
            int length = crcData.Length;
            byte CrcLo = 0xff;
            byte CrcHi = 0xff;
            byte Temp_LSB = 1;
            byte Temp_MSB = 0xa0;
            // Each data byte is XORed into CrcLo, and each shift moves CrcHi's low bit into CrcLo's
            // top bit.
            for(int i = 0; i < length - 2; i++) {
                CrcLo = Convert.ToByte(CrcLo ^ crcData[i]);
                for(int j = 0; j < 8; j++) {
                    // Both copies keep the values from before the divisions. The carry into CrcLo
                    // and the test for the 0xA001 feedback each need a low bit that the divisions
                    // have just dropped.
                    byte TempCrcLo = CrcLo;
                    byte TempCrcHi = CrcHi;
                    CrcLo = Convert.ToByte(CrcLo / 2);
                    CrcHi = Convert.ToByte(CrcHi / 2);
                    if((TempCrcHi & 1) == 1) {
                        CrcLo = Convert.ToByte(CrcLo | 0x80);
                    }
                    if((TempCrcLo & 1) == 1) {
                        CrcLo = Convert.ToByte(CrcLo ^ Temp_LSB);
                        CrcHi = Convert.ToByte(CrcHi ^ Temp_MSB);
                    }
                }
            }
            // For sending, the CRC is written into the last two bytes, high byte first, and the
            // same array is returned. For checking, a new two-byte array is returned so the caller
            // can compare it with the received tail.
            if(IsSend) {
                crcData[length - 2] = CrcHi;
                crcData[length - 1] = CrcLo;
                return crcData;
            } else {
                return new byte[] { CrcHi, CrcLo };
            }
        }
        /// <summary>
        /// 结束数据采集。
        /// </summary>
        /// <param name="CollectMode">停止的模式。</param>
        public void EndCollect(int CollectMode) {
            // Ending a mode takes effect on the next tick. The port stays open and pollIndex is
            // left where it is; the StartCollect calls that start a mode set pollIndex again.
            if(serialPortOne == null || timerOne == null) {
                return;
            }
            if(serialPortOne.IsOpen) {
                serialPortOne.DiscardInBuffer();
                serialPortOne.DiscardOutBuffer();
            }
            // Ending mode 1 also sets IsEndSignIn. With IsSignIn true, this switches the idle
            // frame, sent when no mode flag is set, from 0x02 to 0x01 in byte 4.
            if(CollectMode == 1) {
                startSignIn = false;
                IsEndSignIn = true;
            }else if(CollectMode == 2) {
                startVote = false;
            }else if(CollectMode == 3) {
                startElection = false;
            }else if(CollectMode == 4) {
                startExamine = false;
            }else if(CollectMode == 5) {
                startEvaluate = false;
            }
            // Every mode resets the result flag and the result of rows 0 to 39. Column 1 is kept,
            // so rows stay signed in, and later votes, elections, examines and evaluates still
            // accept results from them. The loop needs at least voteMachineCount rows, which the
            // port constructor provides.
            for(int i = 0; i < voteMachineCount; i++) {
                KeyPressInformation.Rows[i][2] = 0;
                KeyPressInformation.Rows[i][3] =0;
            }
        }
        /// <summary>
        /// 关闭投票器。
        /// </summary>
        public void CloseMachine() {
            // Only sets the flag, even without a port. The flag stays set until a StartCollect
            // call clears it. Mode flags are not cleared, so a mode that was running continues
            // once StartCollect clears closeMachine.
            closeMachine = true;
        }
        #endregion

        #region 事件方法。
        /// <summary>
        /// 根据状态的不同，定时发送命令。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void timerOne_Elapsed(object sender, ElapsedEventArgs e) {
            // Each tick sends at most one frame per active branch. While configuring, it sends the
            // configuration query. Otherwise it sends the frames for whichever mode flags are set,
            // or the idle frame when none is, and after CloseMachine only the closing frame. The
            // mode blocks are separate if statements, so if two flags are set both send and both
            // advance pollIndex in the same tick.
            int sum;
            if(serialPortOne == null) {
                return;
            }
            if(configuring) {
                // The configuration query ends in a one-byte sum instead of a CRC. getSummationOne
                // adds bytes 0 to 8: 0x46+0x01+0xa2+0xa3+0x08 = 404, and its low byte 0x94 goes in
                // byte 9. A threshold of 5 lets DataReceived fire as soon as a five-byte reply can
                // be checked. The query is rewritten on every tick until a valid reply clears
                // configuring.
                commandWriteOne = new byte[10];
                if(serialPortOne.IsOpen) {
                    commandWriteOne[0] = 0x46;
                    commandWriteOne[1] = 0x01;
                    commandWriteOne[2] = 0xa2;
                    commandWriteOne[3] = 0xa3;
                    commandWriteOne[4] = 0x08;
                    commandWriteOne[5] = 0x00;
                    commandWriteOne[6] = 0x00;
                    commandWriteOne[7] = 0x00;
                    commandWriteOne[8] = 0x00;
                    sum = getSummationOne(commandWriteOne, 8);
                    commandWriteOne[9] = Convert.ToByte(sum & 0xff);
                    serialPortOne.ReceivedBytesThreshold = 5;
                    try {
                        serialPortOne.Write(commandWriteOne, 0, 10);
                    } catch { }
                }
            } else {
                if(!closeMachine) {
                    if(startSignIn) {//开始签到。
                        // From -100 to -1 each tick repeats this frame, and the increment at the
                        // end of the block moves up one step per tick. Polling therefore starts
                        // after 100 frames.
                        if(pollIndex < 0) {
                            if(pollIndex == -100) {
                                VoteState = "准备签到";
                            }
                            // Frame: 0xfa, addressCode, 0xaf, 0xfa, 0x02, two zero bytes, then two
                            // slots that CyclicalRedundancyCheckOne fills with the CRC, high byte
                            // first.
                            commandWriteOne = new byte[9];
                            if(serialPortOne.IsOpen) {
                                // Each send first discards both buffers, so a reply the receive
                                // handler has not read by the next tick is lost.
                                serialPortOne.DiscardInBuffer();
                                serialPortOne.DiscardOutBuffer();
                                commandWriteOne[0] = 0xfa;
                                commandWriteOne[1] = addressCode;
                                commandWriteOne[2] = 0xaf;
                                commandWriteOne[3] = 0xfa;
                                commandWriteOne[4] = 0x02;
                                commandWriteOne[5] = 0x00;
                                commandWriteOne[6] = 0x00;
                                commandWriteOne[7] = 0x00;
                                commandWriteOne[8] = 0x00;
                                commandWriteOne = CyclicalRedundancyCheckOne(commandWriteOne, true);
                                try {
                                    serialPortOne.Write(commandWriteOne, 0, 9);
                                } catch { }
                            }
                        } else if(pollIndex >= 0) {
                            // Wraps after voteMachineCount, so one round is 41 ticks: rows 0 to 39
                            // plus an extra step at 40. At 60 ms that is about 2.5 seconds per
                            // round.
                            if(pollIndex > voteMachineCount) {
                                pollIndex = 0;
                            }
                            if(pollIndex >= 0) {
                                if(pollIndex == 0) {
                                    VoteState = "开始签到";
                                }
                                commandWriteOne = new byte[10];
                                if(serialPortOne.IsOpen) {
                                    serialPortOne.DiscardInBuffer();
                                    serialPortOne.DiscardOutBuffer();
                                    // Sign-in replies are 15 bytes, and the handler checks for
                                    // that same size.
                                    serialPortOne.ReceivedBytesThreshold = 15;
                                    commandWriteOne[0] = 0xfa;
                                    commandWriteOne[1] = addressCode;
                                    commandWriteOne[2] = 0xa3;
                                    // Bytes 3 and 4 carry the polled row's id, high byte first. Id
                                    // 5 gives 0x00, 0x05, and id 300 would give 0x01, 0x2C. The
                                    // masks keep both values in byte range for Convert.ToByte.
                                    if(pollIndex < voteMachineCount) {
                                        int id = Convert.ToInt32(KeyPressInformation.Rows[pollIndex][0].ToString());
                                        commandWriteOne[3] = Convert.ToByte((id & 0xff00) / 0x100);
                                        commandWriteOne[4] = Convert.ToByte(id & 0xff);
                                    } else if(pollIndex == voteMachineCount) {//发送查询器材阶段，发送查询指令表明所有的器材编号都不对，所有的都要返回错误信息，就知道了器材数量和编号。
                                        commandWriteOne[3] = 0;
                                        commandWriteOne[4] = max;
                                    }
                                    // Bytes 5 and 6 repeat the id of the row polled on the
                                    // previous tick when that row's column 1 is "1". Otherwise
                                    // they are 0 and max, which is always the case at pollIndex 0
                                    // since there is no previous row. Byte 7 is 0x42 in every
                                    // case. At pollIndex 3 with row 2 (id 3) signed in, bytes 5 to
                                    // 7 are 0x00, 0x03, 0x42.
                                    if(pollIndex == 0) {
                                        commandWriteOne[5] = 0;
                                        commandWriteOne[6] = max;
                                        commandWriteOne[7] = 0x42;
                                    } else if(pollIndex > 0) {
                                        if(KeyPressInformation.Rows[pollIndex - 1][1].ToString() == "1") {
                                            int id = Convert.ToInt32(KeyPressInformation.Rows[pollIndex - 1][0].ToString());
                                            commandWriteOne[5] = Convert.ToByte((id & 0xff00) / 0x100);
                                            commandWriteOne[6] = Convert.ToByte(id & 0xff);
                                            commandWriteOne[7] = 0x42;
                                        } else {
                                            commandWriteOne[5] = 0;
                                            commandWriteOne[6] = max;
                                            commandWriteOne[7] = 0x42;
                                        }
                                    }
                                    // Placeholders for the CRC, which CyclicalRedundancyCheckOne
                                    // writes high byte first.
                                    commandWriteOne[8] = 0x00;
                                    commandWriteOne[9] = 0x00;
                                    commandWriteOne = CyclicalRedundancyCheckOne(commandWriteOne, true);
                                    try {
                                        serialPortOne.Write(commandWriteOne, 0, 10);
                                    } catch { }
                                }
                            }
                        }
                        // Advances in both the preparation and polling steps, even when the port
                        // is closed and nothing was written.
                        pollIndex++;
                    } else if(!(startVote || startElection || startExamine || startEvaluate)) {//结束签到。
                        if(!IsSignIn) {
                            commandWriteOne = new byte[9];
                            if(serialPortOne.IsOpen) {
                                serialPortOne.DiscardInBuffer();
                                serialPortOne.DiscardOutBuffer();
                                commandWriteOne[0] = 0xfa;
                                commandWriteOne[1] = addressCode;
                                commandWriteOne[2] = 0xaf;
                                commandWriteOne[3] = 0xfa;
                                commandWriteOne[4] = 0x01;
                                commandWriteOne[5] = 0x00;
                                commandWriteOne[6] = 0x00;
                                commandWriteOne[7] = 0x00;
                                commandWriteOne[8] = 0x00;
                                commandWriteOne = CyclicalRedundancyCheckOne(commandWriteOne, true);
                                try {
                                    serialPortOne.Write(commandWriteOne, 0, 9);
                                } catch { }
                            }
                        } else if(!IsEndSignIn) {
                            commandWriteOne = new byte[9];
                            if(serialPortOne.IsOpen) {
                                serialPortOne.DiscardInBuffer();
                                serialPortOne.DiscardOutBuffer();
                                commandWriteOne[0] = 0xfa;
                                commandWriteOne[1] = addressCode;
                                commandWriteOne[2] = 0xaf;
                                commandWriteOne[3] = 0xfa;
                                commandWriteOne[4] = 0x02;
                                commandWriteOne[5] = 0x00;
                                commandWriteOne[6] = 0x00;
                                commandWriteOne[7] = 0x00;
                                commandWriteOne[8] = 0x00;
                                commandWriteOne = CyclicalRedundancyCheckOne(commandWriteOne, true);
                                try {
                                    serialPortOne.Write(commandWriteOne, 0, 9);
                                } catch { }
                            }
                        } else {
                            commandWriteOne = new byte[9];
                            if(serialPortOne.IsOpen) {
                                serialPortOne.DiscardInBuffer();
                                serialPortOne.DiscardOutBuffer();
                                commandWriteOne[0] = 0xfa;
                                commandWriteOne[1] = addressCode;
                                commandWriteOne[2] = 0xaf;
                                commandWriteOne[3] = 0xfa;
                                commandWriteOne[4] = 0x01;
                                commandWriteOne[5] = 0x00;
                                commandWriteOne[6] = 0x00;
                                commandWriteOne[7] = 0x00;
                                commandWriteOne[8] = 0x00;
                                commandWriteOne = CyclicalRedundancyCheckOne(commandWriteOne, true);
                                try {
                                    serialPortOne.Write(commandWriteOne, 0, 9);
                                } catch { }
                            }
                        }
                    }

                    // Without a download, the 15-byte frame carries the polled id in bytes 2 and
                    // 3. After 0x81 in byte 10, it carries the previous row's id in bytes 11 and
                    // 12 when that row's column 2 is "1", otherwise 0 and max. pollIndex only
                    // advances while it is 0 or more.
                    if(startVote) {//开始投票。
                        if(!IsDownloadTitle) {
                            if(pollIndex > voteMachineCount) {
                                pollIndex = 0;
                            }
                            if(pollIndex >= 0) {
                                if(pollIndex == 0) {
                                    VoteState = "开始表决";
                                }
                                commandWriteOne = new byte[15];
                                if(serialPortOne.IsOpen) {
                                    serialPortOne.DiscardInBuffer();
                                    serialPortOne.DiscardOutBuffer();
                                    // Replies to this frame are 17 bytes, so DataReceived waits
                                    // until a whole reply can be present.
                                    serialPortOne.ReceivedBytesThreshold = 17;
                                    if(!IsOneKey) {
                                        commandWriteOne[0] = 0x42;
                                    } else {
                                        commandWriteOne[0] = 0x44;
                                    }
                                    commandWriteOne[1] = addressCode;
                                    if(pollIndex < voteMachineCount) {
                                        int id = Convert.ToInt32(KeyPressInformation.Rows[pollIndex][0].ToString());
                                        commandWriteOne[2] = Convert.ToByte((id & 0xff00) / 0x100);
                                        commandWriteOne[3] = Convert.ToByte(id & 0xff);
                                    } else if(pollIndex == voteMachineCount) {//发送查询器材阶段，发送查询指令表明所有的器材编号都不对，所有的都要返回错误信息，就知道了器材数量和编号。
                                        commandWriteOne[2] = 0;
                                        commandWriteOne[3] = max;
                                    }
                                    commandWriteOne[4] = 0x00;
                                    commandWriteOne[5] = 0x00;
                                    commandWriteOne[6] = 0x00;
                                    commandWriteOne[7] = 0x00;
                                    commandWriteOne[8] = 0x00;
                                    commandWriteOne[9] = 0x00;
                                    if(pollIndex == 0) {
                                        commandWriteOne[10] = 0x81;
                                        commandWriteOne[11] = 0;
                                        commandWriteOne[12] = max;
                                    } else if(pollIndex > 0) {
                                        if(KeyPressInformation.Rows[pollIndex - 1][2].ToString() == "1") {
                                            commandWriteOne[10] = 0x81;
                                            int id = Convert.ToInt32(KeyPressInformation.Rows[pollIndex - 1][0].ToString());
                                            commandWriteOne[11] = Convert.ToByte((id & 0xff00) / 0x100);
                                            commandWriteOne[12] = Convert.ToByte(id & 0xff);
                                        } else {
                                            commandWriteOne[10] = 0x81;
                                            commandWriteOne[11] = 0;
                                            commandWriteOne[12] = max;
                                        }
                                    }
                                    commandWriteOne[13] = 0x00;
                                    commandWriteOne[14] = 0x00;
                                    commandWriteOne = CyclicalRedundancyCheckOne(commandWriteOne, true);
                                    try {
                                        serialPortOne.Write(commandWriteOne, 0, 15);
                                    } catch { }
                                }
                                pollIndex++;
                            }
                        } else {
                            // Runs once, at -200. The port is closed and reopened with timeouts of
                            // half the frame length plus 60 ms, and the tick period is set to the
                            // same value. For the 11-byte "AB" title that is 11/2 + 60 = 65 ms,
                            // using integer division. A failure while reopening is ignored and the
                            // phase continues.
                            if(pollIndex >= -200 && pollIndex < -199) {
                                try {
                                    if(serialPortOne.IsOpen) {
                                        serialPortOne.Close();
                                    }

                                    serialPortOne.ReadTimeout = (commandWriteOne.Length / 2) + timerInterval;
                                    serialPortOne.WriteTimeout = (commandWriteOne.Length / 2) + timerInterval;
                                    serialPortOne.Open();
                                    serialPortOne.DiscardInBuffer();
                                    serialPortOne.DiscardOutBuffer();
                                } catch { }
                                try {
                                    timerOne.Stop();
                                    timerOne.Interval = (commandWriteOne.Length / 2) + timerInterval;
                                    timerOne.Start();
                                } catch { }
                            } else if(pollIndex >= -199 && pollIndex < -1) {
                                if(serialPortOne.IsOpen) {
                                    serialPortOne.DiscardInBuffer();
                                    serialPortOne.DiscardOutBuffer();
                                    if(pollIndex == -199) {
                                        VoteState = "请稍候…";
                                    }
                                    try {
                                        serialPortOne.Write(commandWriteOne, 0, commandWriteOne.Length);
                                    } catch { }
                                }
                            } else if(pollIndex >= -1 && pollIndex < 0) {
                                try {
                                    if(serialPortOne.IsOpen) {
                                        serialPortOne.Close();
                                    }
                                    serialPortOne.ReadTimeout = timerInterval;
                                    serialPortOne.WriteTimeout = timerInterval;
                                    serialPortOne.Open();
                                    serialPortOne.DiscardInBuffer();
                                    serialPortOne.DiscardOutBuffer();
                                } catch { }
                                try {
                                    timerOne.Stop();
                                    timerOne.Interval = timerInterval;
                                    timerOne.Start();
                                } catch { }
                            } else if(pollIndex >= 0) {
                                if(pollIndex > voteMachineCount) {
                                    pollIndex = 0;
                                }
                                if(pollIndex >= 0) {
                                    if(pollIndex == 0) {
                                        VoteState = "开始表决";
                                    }
                                    commandWriteOne = new byte[10];
                                    if(serialPortOne.IsOpen) {
                                        serialPortOne.DiscardInBuffer();
                                        serialPortOne.DiscardOutBuffer();
                                        serialPortOne.ReceivedBytesThreshold = 11;
                                        commandWriteOne[0] = 0xfa;
                                        commandWriteOne[1] = addressCode;
                                        commandWriteOne[2] = 0xa5;
                                        if(pollIndex < voteMachineCount) {
                                            int id = Convert.ToInt32(KeyPressInformation.Rows[pollIndex][0].ToString());
                                            commandWriteOne[3] = Convert.ToByte((id & 0xff00) / 0x100);
                                            commandWriteOne[4] = Convert.ToByte(id & 0xff);
                                        } else {
                                            commandWriteOne[3] = 0;
                                            commandWriteOne[4] = max;
                                        }
                                        if(pollIndex == 0) {
                                            commandWriteOne[5] = 0;
                                            commandWriteOne[6] = max;
                                            commandWriteOne[7] = 0x82;
                                        } else if(pollIndex > 0) {
                                            if(KeyPressInformation.Rows[pollIndex - 1][2].ToString() == "1") {
                                                int id = Convert.ToInt32(KeyPressInformation.Rows[pollIndex - 1][0].ToString());
                                                commandWriteOne[5] = Convert.ToByte((id & 0xff00) / 0x100);
                                                commandWriteOne[6] = Convert.ToByte(id & 0xff);
                                                commandWriteOne[7] = 0x82;
                                            } else {
                                                commandWriteOne[5] = 0;
                                                commandWriteOne[6] = max;
                                                commandWriteOne[7] = 0x82;
                                            }
                                        }
                                        commandWriteOne[8] = 0x00;
                                        commandWriteOne[9] = 0x00;
                                        commandWriteOne = CyclicalRedundancyCheckOne(commandWriteOne, true);
                                        try {
                                            serialPortOne.Write(commandWriteOne, 0, 10);
                                        } catch { }
                                    }
                                }
                            }
                            // Unlike the path without a download, pollIndex advances in every
                            // phase here.
                            pollIndex++;
                        }
                    }

                    // Election uses the same -200, -199 to -2 and -1 phases as the title download,
                    // repeating getElectionList's frame. It then polls with 10-byte 0xa3 frames
                    // carrying 0x82 in byte 7. Sign-in uses the same 0xa3 command and 15-byte
                    // replies, and the receive handler separates them by flag and by byte 7 of the
                    // reply.
                    if(startElection) {//开始选举。
                        if(pollIndex >= -200 && pollIndex < -199) {
                            try {
                                if(serialPortOne.IsOpen) {
                                    serialPortOne.Close();
                                }
                                serialPortOne.ReadTimeout = (commandWriteOne.Length / 2) + timerInterval;
                                serialPortOne.WriteTimeout = (commandWriteOne.Length / 2) + timerInterval;
                                serialPortOne.Open();
                                serialPortOne.DiscardInBuffer();
                                serialPortOne.DiscardOutBuffer();
                            } catch { }
                            try {
                                timerOne.Stop();
                                timerOne.Interval = (commandWriteOne.Length / 2) + timerInterval;
                                timerOne.Start();
                            } catch { }
                        } else if(pollIndex >= -199 && pollIndex < -1) {
                            if(serialPortOne.IsOpen) {
                                serialPortOne.DiscardInBuffer();
                                serialPortOne.DiscardOutBuffer();
                                if(pollIndex == -199) {
                                    VoteState = "请稍候…";
                                }
                                try {
                                    serialPortOne.Write(commandWriteOne, 0, commandWriteOne.Length);
                                } catch { }
                            }
                        } else if(pollIndex >= -1 && pollIndex < 0) {
                            try {
                                if(serialPortOne.IsOpen) {
                                    serialPortOne.Close();
                                }
                                serialPortOne.ReadTimeout = timerInterval;
                                serialPortOne.WriteTimeout = timerInterval;
                                serialPortOne.Open();
                                serialPortOne.DiscardInBuffer();
                                serialPortOne.DiscardOutBuffer();
                            } catch { }
                            try {
                                timerOne.Stop();
                                timerOne.Interval = timerInterval;
                                timerOne.Start();
                            } catch { }
                        } else if(pollIndex >= 0) {
                            if(pollIndex > voteMachineCount) {
                                pollIndex = 0;
                            }
                            if(pollIndex >= 0) {
                                if(pollIndex == 0) {
                                    VoteState = "开始选举";
                                }
                                commandWriteOne = new byte[10];
                                if(serialPortOne.IsOpen) {
                                    serialPortOne.DiscardInBuffer();
                                    serialPortOne.DiscardOutBuffer();
                                    serialPortOne.ReceivedBytesThreshold = 15;
                                    commandWriteOne[0] = 0xfa;
                                    commandWriteOne[1] = addressCode;
                                    commandWriteOne[2] = 0xa3;
                                    if(pollIndex < voteMachineCount) {
                                        int id = Convert.ToInt32(KeyPressInformation.Rows[pollIndex][0].ToString());
                                        commandWriteOne[3] = Convert.ToByte((id & 0xff00) / 0x100);
                                        commandWriteOne[4] = Convert.ToByte(id & 0xff);
                                    } else if(pollIndex == voteMachineCount) {//发送查询器材阶段，发送查询指令表明所有的器材编号都不对，所有的都要返回错误信息，就知道了器材数量和编号。
                                        commandWriteOne[3] = 0;
                                        commandWriteOne[4] = max;
                                    }
                                    if(pollIndex == 0) {
                                        commandWriteOne[5] = 0;
                                        commandWriteOne[6] = max;
                                        commandWriteOne[7] = 0x82;
                                    } else if(pollIndex > 0) {
                                        if(KeyPressInformation.Rows[pollIndex - 1][2].ToString() == "1") {
                                            int id = Convert.ToInt32(KeyPressInformation.Rows[pollIndex - 1][0].ToString());
                                            commandWriteOne[5] = Convert.ToByte((id & 0xff00) / 0x100);
                                            commandWriteOne[6] = Convert.ToByte(id & 0xff);
                                            commandWriteOne[7] = 0x82;
                                        } else {
                                            commandWriteOne[5] = 0;
                                            commandWriteOne[6] = max;
                                            commandWriteOne[7] = 0x82;
                                        }
                                    }
                                    commandWriteOne[8] = 0x00;
                                    commandWriteOne[9] = 0x00;
                                    commandWriteOne = CyclicalRedundancyCheckOne(commandWriteOne, true);
                                    try {
                                        serialPortOne.Write(commandWriteOne, 0, 10);
                                    } catch { }
                                }
                            }
                        }
                        // Advances on every tick, in all phases.
                        pollIndex++;
                    }

                    // Same 15-byte layout and stepping as the vote frame without a download, but
                    // with head byte 0x43. This block reads the previous row's id before testing
                    // that row's flag, so column 0 must parse as an integer even when 0 and max
                    // are sent.
                    if(startExamine) {
                        if(pollIndex > voteMachineCount) {
                            pollIndex = 0;
                        }
                        if(pollIndex >= 0) {
                            if(pollIndex == 0) {
                                VoteState = "开始评定";
                            }
                            commandWriteOne = new byte[15];
                            if(serialPortOne.IsOpen) {
                                serialPortOne.DiscardInBuffer();
                                serialPortOne.DiscardOutBuffer();
                                serialPortOne.ReceivedBytesThreshold = 17;
                                commandWriteOne[0] = 0x43;
                                commandWriteOne[1] = addressCode;
                                if(pollIndex < voteMachineCount) {
                                    int id = Convert.ToInt32(KeyPressInformation.Rows[pollIndex][0].ToString());
                                    commandWriteOne[2] = Convert.ToByte((id & 0xff00) / 0x100);
                                    commandWriteOne[3] = Convert.ToByte(id & 0xff);
                                } else if(pollIndex == voteMachineCount) {
                                    commandWriteOne[2] = 0;
                                    commandWriteOne[3] = max;
                                }
                                commandWriteOne[4] = 0x00;
                                commandWriteOne[5] = 0x00;
                                commandWriteOne[6] = 0x00;
                                commandWriteOne[7] = 0x00;
                                commandWriteOne[8] = 0x00;
                                commandWriteOne[9] = 0x00;
                                if(pollIndex == 0) {
                                    commandWriteOne[10] = 0x81;
                                    commandWriteOne[11] = 0;
                                    commandWriteOne[12] = max;
                                } else if(pollIndex > 0) {
                                    int id = Convert.ToInt32(KeyPressInformation.Rows[pollIndex - 1][0].ToString());
                                    if(KeyPressInformation.Rows[pollIndex - 1][2].ToString() == "1") {
                                        commandWriteOne[10] = 0x81;
                                        commandWriteOne[11] = Convert.ToByte((id & 0xff00) / 0x100);
                                        commandWriteOne[12] = Convert.ToByte(id & 0xff);
                                    } else {
                                        commandWriteOne[10] = 0x81;
                                        commandWriteOne[11] = 0;
                                        commandWriteOne[12] = max;
                                    }
                                }
                                commandWriteOne[13] = 0x00;
                                commandWriteOne[14] = 0x00;
                                commandWriteOne = CyclicalRedundancyCheckOne(commandWriteOne, true);
                                try {
                                    serialPortOne.Write(commandWriteOne, 0, 15);
                                } catch { }
                            }
                            pollIndex++;
                        }
                    }

                    // Same 15-byte layout with head byte 0x41. Its replies carry the five score
                    // bytes that getEvaluate converts.
                    if(startEvaluate) {
                        if(pollIndex > voteMachineCount) {
                            pollIndex = 0;
                        }
                        if(pollIndex >= 0) {
                            if(pollIndex == 0) {
                                VoteState = "开始评分";
                            }
                            commandWriteOne = new byte[15];
                            if(serialPortOne.IsOpen) {
                                serialPortOne.DiscardInBuffer();
                                serialPortOne.DiscardOutBuffer();
                                serialPortOne.ReceivedBytesThreshold = 17;
                                commandWriteOne[0] = 0x41;
                                commandWriteOne[1] = addressCode;
                                if(pollIndex < voteMachineCount) {
                                    int id = Convert.ToInt32(KeyPressInformation.Rows[pollIndex][0].ToString());
                                    commandWriteOne[2] = Convert.ToByte((id & 0xff00) / 0x100);
                                    commandWriteOne[3] = Convert.ToByte(id & 0xff);
                                } else if(pollIndex == voteMachineCount) {
                                    commandWriteOne[2] = 0;
                                    commandWriteOne[3] = max;
                                }
                                commandWriteOne[4] = 0x00;
                                commandWriteOne[5] = 0x00;
                                commandWriteOne[6] = 0x00;
                                commandWriteOne[7] = 0x00;
                                commandWriteOne[8] = 0x00;
                                commandWriteOne[9] = 0x00;
                                if(pollIndex == 0) {
                                    commandWriteOne[10] = 0x81;
                                    commandWriteOne[11] = 0;
                                    commandWriteOne[12] = max;
                                } else if(pollIndex > 0) {
                                    if(KeyPressInformation.Rows[pollIndex - 1][2].ToString() == "1") {
                                        commandWriteOne[10] = 0x81;
                                        int id = Convert.ToInt32(KeyPressInformation.Rows[pollIndex - 1][0].ToString());
                                        commandWriteOne[11] = Convert.ToByte((id & 0xff00) / 0x100);
                                        commandWriteOne[12] = Convert.ToByte(id & 0xff);
                                    } else {
                                        commandWriteOne[10] = 0x81;
                                        commandWriteOne[11] = 0;
                                        commandWriteOne[12] = max;
                                    }
                                }
                                commandWriteOne[13] = 0x00;
                                commandWriteOne[14] = 0x00;
                                commandWriteOne = CyclicalRedundancyCheckOne(commandWriteOne, true);
                                try {
                                    serialPortOne.Write(commandWriteOne, 0, 15);
                                } catch { }
                            }
                            pollIndex++;
                        }
                    }
                } else {
                    if(serialPortOne.IsOpen) {
                        // After closeMachine is set, the 0x46 close command is sent only while
                        // pollIndex is below 100, so the count before it stops depends on where
                        // pollIndex stood.
                        // CloseMachine sets closeMachine to true.
                        if(pollIndex < 100) {
                            serialPortOne.DiscardInBuffer();
                            serialPortOne.DiscardOutBuffer();
                            // 15-byte frame: 0x46, addressCode, 0xa3, 0xa3, ten zero bytes, then
                            // the CRC written over the last two. Starting from pollIndex 0 it is
                            // sent 100 times, about 6 seconds at 60 ms. From -100 it is sent 200
                            // times, and from 100 or more it is never sent.
                            commandWriteOne = new byte[15];
                            commandWriteOne[0] = 0x46;
                            commandWriteOne[1] = addressCode;
                            commandWriteOne[2] = 0xa3;
                            commandWriteOne[3] = 0xa3;
                            commandWriteOne[4] = 0x00;
                            commandWriteOne[5] = 0x00;
                            commandWriteOne[6] = 0x00;
                            commandWriteOne[7] = 0x00;
                            commandWriteOne[8] = 0x00;
                            commandWriteOne[9] = 0x00;
                            commandWriteOne[10] = 0x00;
                            commandWriteOne[11] = 0x00;
                            commandWriteOne[12] = 0x00;
                            commandWriteOne[13] = 0x00;
                            commandWriteOne[14] = 0x00;
                            commandWriteOne = CyclicalRedundancyCheckOne(commandWriteOne, true);
                            try {
                                serialPortOne.Write(commandWriteOne, 0, 15);
                            }catch { }
                        }
                        // Keeps counting past 100 while the flag stays set, so nothing more is
                        // sent until StartCollect resets pollIndex.
                        pollIndex++;
                    }
                }
            }
        }

        /// <summary>
        /// 获取数据的相加和。
        /// </summary>
        /// <param name="summation">要相加的数组。</param>
        /// <param name="index">相加的数组下标。</param>
        /// <returns></returns>
        int getSummationOne(byte[] summation, int index) {
            // index is inclusive, so index 8 adds nine bytes and index 3 adds four. The int total
            // is returned unreduced, and both callers keep only its low byte.
            int value = 0;
            for(int i = 0; i <= index; i++) {
                value = value + summation[i];
            }
            return value;
        }

        /// <summary>
        /// COM口读取显示区域数据。
        /// </summary>
        ///接收到数据
        void serialPortOne_DataReceived(object sender, SerialDataReceivedEventArgs e) {
            // Each active branch reads every waiting byte and reassembles one frame through
            // getByteByCyclicalRedundancyCheck. It records the result in the row whose id the
            // frame carries; most branches accept results only for rows whose column 1 is "1".
            // Since the first active branch consumes all waiting bytes, a later branch finds too
            // few. Exceptions from reads, parsing or row indexes are swallowed per branch.
            int length, sum;
            byte[] byteData;
            if(configuring) {
                length = serialPortOne.BytesToRead;
                // Accepts any read of five or more bytes whose byte 0 is 0xfc and whose byte 4
                // equals the low byte of the sum of bytes 0 to 3. Extra bytes are read and
                // ignored. For 0xfc, 0x01, 0x02, 0x03 the sum is 252+1+2+3 = 258 = 0x102, so byte
                // 4 must be 0x02.
                if(length >= 5) {
                    try {
                        commandReadOne = new byte[length];
                        serialPortOne.Read(commandReadOne, 0, length);
                        sum = getSummationOne(commandReadOne, 3);
                        if(commandReadOne[4] == Convert.ToByte(sum & 0xff) 
                            && commandReadOne[0] == 0xfc) {
                            configuring = false;
                        }
                    }catch {
                    }
                }
            }else {
                if(startSignIn) {
                    try {
                        length = serialPortOne.BytesToRead;
                        if(length >= 15) {
                            commandReadOne = new byte[length];
                            serialPortOne.Read(commandReadOne, 0, length);
                            // Sign-in replies are 15 bytes starting 0xfb, 0x01, with 0xa3 in byte
                            // 2 and the id in bytes 3 and 4. A reply with 0x4e in byte 7 is
                            // ignored. Any other value sets column 1 to 1, only for a row still at
                            // "0". An id that matches no row gives -1 and is skipped.
                            commandReadOne = getByteByCyclicalRedundancyCheck(commandReadOne, 0xfb, 1, 15);
                            if(commandReadOne.Length == 15) {
                                if(commandReadOne[2] == 0xa3) {
                                    if(commandReadOne[7] != 0x4e) {
                                        rowIndex = getRowIndex(commandReadOne[3], commandReadOne[4], false);
                                        if(rowIndex != -1) {
                                            if(KeyPressInformation.Rows[rowIndex][1].ToString() == "0") {
                                                KeyPressInformation.Rows[rowIndex][1]= 1;
                                            }
                                        }
                                    }
                                }
                            } else {
                                // No whole frame came out of this read, so bytes that arrived
                                // after it are cleared; a partial frame may still be held in
                                // saveByte.
                                serialPortOne.DiscardInBuffer();
                            }
                        }
                    }catch {
                    }
                }
                if(startVote) {
                    try {
                        if(!IsDownloadTitle) {
                            length = serialPortOne.BytesToRead;
                            if(length >= 17) {
                                commandReadOne = new byte[length];
                                serialPortOne.Read(commandReadOne, 0, length);
                                // Vote replies are 17 bytes and start with 0x62, or 0x64 when
                                // IsOneKey is set, followed by addressCode. With 0xaa in byte 2,
                                // key codes in byte 5 are stored as "1", "2", "3" in column 3 and
                                // column 2 is set to 1, only for signed-in rows. The codes are
                                // 0xa1, 0xa2, 0xa3, or 0xc1 to 0xc3 with IsOneKey. Bytes 7 and 8
                                // hold the id.
                                if(!IsOneKey) {
                                    commandReadOne = getByteByCyclicalRedundancyCheck(commandReadOne, 0x62, addressCode, 17);
                                } else {
                                    commandReadOne = getByteByCyclicalRedundancyCheck(commandReadOne, 0x64, addressCode, 17);
                                }
                                if(commandReadOne.Length == 17) {
                                    if(!IsOneKey) {
                                        if(commandReadOne[0] == 0x62 && commandReadOne[1] == addressCode && commandReadOne[2] == 0xaa) {
                                            if(commandReadOne[5] == 0xa1 || commandReadOne[5] == 0xa2 || commandReadOne[5] == 0xa3) {
                                                rowIndex = getRowIndex(commandReadOne[7], commandReadOne[8], false);
                                                if(rowIndex != -1) {
                                                    if(KeyPressInformation.Rows[rowIndex][1].ToString() == "1") {
                                                        if(commandReadOne[5] == 0xa1) {
                                                            KeyPressInformation.Rows[rowIndex][3] = "1";
                                                        } else if(commandReadOne[5] == 0xa3) {
                                                            KeyPressInformation.Rows[rowIndex][3] = "3";
                                                        } else if(commandReadOne[5] == 0xa2) {
                                                            KeyPressInformation.Rows[rowIndex][3] = "2";
                                                        }
                                                        KeyPressInformation.Rows[rowIndex][2]= 1;
                                                    }
                                                }
                                            }
                                        }
                                    } else {
                                        if(commandReadOne[0] == 0x64 && commandReadOne[1] == addressCode && commandReadOne[2] == 0xaa) {
                                            if(commandReadOne[5] == 0xc1 || commandReadOne[5] == 0xc2 || commandReadOne[5] == 0xc3) {
                                                rowIndex = getRowIndex(commandReadOne[7], commandReadOne[8], false);
                                                if(rowIndex != -1) {
                                                    if(KeyPressInformation.Rows[rowIndex][1].ToString() == "1") {
                                                        if(commandReadOne[5] == 0xc1) {
                                                            KeyPressInformation.Rows[rowIndex][3] = "1";
                                                        } else if(commandReadOne[5] == 0xc3) {
                                                            KeyPressInformation.Rows[rowIndex][3] = "3";
                                                        } else if(commandReadOne[5] == 0xc2) {
                                                            KeyPressInformation.Rows[rowIndex][3] = "2";
                                                        }
                                                        KeyPressInformation.Rows[rowIndex][2]= 1;
                                                    }
                                                }
                                            }
                                        } else {
                                            // Reached when byte 2 is not 0xaa. "CW" is stored for
                                            // the id in bytes 7 and 8 without the sign-in check.
                                            // An id that matches no row makes the indexer throw,
                                            // and the catch below absorbs it.
                                            rowIndex = getRowIndex(commandReadOne[7], commandReadOne[8], false);
                                            KeyPressInformation.Rows[rowIndex][3] = "CW";
                                        }
                                    }
                                } else {
                                    serialPortOne.DiscardInBuffer();
                                }
                            }
                        } else {
                            // After a title download, replies are 11 bytes starting 0xfb, 0x01,
                            // with 0xa5 in byte 2 and the id in bytes 3 and 4. Byte 7 values 0x01
                            // to 0x03 are stored as "1" to "3". An empty reassembly result makes
                            // the access to byte 2 throw, and the catch drops that read.
                            length = serialPortOne.BytesToRead;
                            if(length >= 11) {
                                commandReadOne = new byte[length];
                                serialPortOne.Read(commandReadOne, 0, length);
                                commandReadOne = getByteByCyclicalRedundancyCheck(commandReadOne, 0xfb, 1, 11);
                                if(commandReadOne[2] == 0xa5) {
                                    if(commandReadOne[7] == 0x01 || commandReadOne[7] == 0x02 || commandReadOne[7] == 0x03) {
                                        rowIndex = getRowIndex(commandReadOne[3], commandReadOne[4], false);
                                        if(rowIndex != -1) {
                                            if(KeyPressInformation.Rows[rowIndex][1].ToString() == "1") {
                                                if(commandReadOne[7] == 0x01) {
                                                    KeyPressInformation.Rows[rowIndex][3] = "1";
                                                } else if(commandReadOne[7] == 0x03) {
                                                    KeyPressInformation.Rows[rowIndex][3] = "3";
                                                } else if(commandReadOne[7] == 0x02) {
                                                    KeyPressInformation.Rows[rowIndex][3] = "2";
                                                }
                                                KeyPressInformation.Rows[rowIndex][2]= 1;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }catch {}
                }
                if(startElection) {
                    try {
                        length = serialPortOne.BytesToRead;
                        if(length >= 15) {
                            commandReadOne = new byte[length];
                            serialPortOne.Read(commandReadOne, 0, length);
                            // Election replies are 15 bytes starting 0xfb, 0x01, and are accepted
                            // when byte 2 is 0xa3 and byte 7 is 0x05. Bytes 8 to 10 are copied
                            // into a new three-byte array, so column 3 holds a byte[] in this
                            // mode. An empty reassembly result throws at byte 2 and is absorbed by
                            // the catch.
                            commandReadOne = getByteByCyclicalRedundancyCheck(commandReadOne, 0xfb, 1, 15);
                            if(commandReadOne[2] == 0xa3 && commandReadOne[7] == 0x05) {
                                rowIndex = getRowIndex(commandReadOne[3], commandReadOne[4], false);
                                if (rowIndex != -1) {
                                    if (KeyPressInformation.Rows[rowIndex][1].ToString() == "1") {
                                        byteData = new byte[3];
                                        for (int i = 0; i < 3; i++) {
                                            byteData[i] = commandReadOne[8 + i];
                                        }
                                        KeyPressInformation.Rows[rowIndex][3] = byteData;
                                        KeyPressInformation.Rows[rowIndex][2]= 1;
                                    }
                                }
                            }
                        }
                    }catch {}
                }
                if(startExamine) {
                    try {
                        length = serialPortOne.BytesToRead;
                        if(length >= 17) {
                            commandReadOne = new byte[length];
                            serialPortOne.Read(commandReadOne, 0, length);
                            // Examine replies are 17 bytes starting 0x63 and addressCode. With
                            // 0xaa in byte 2, codes 0xa4 to 0xa8 in byte 5 are stored as "4" to
                            // "8", the code's low hex digit, only for signed-in rows. With any
                            // other byte 2, code 0xa9 stores "F2" for the id in bytes 7 and 8
                            // without the sign-in check.
                            commandReadOne = getByteByCyclicalRedundancyCheck(commandReadOne, 0x63, addressCode,17);
                            if(commandReadOne.Length == 17) {
                                if(commandReadOne[0] == 0x63 && commandReadOne[1] == addressCode && commandReadOne[2] == 0xaa) {
                                    if(commandReadOne[5] >= 0xa4 && commandReadOne[5] <= 0xa8) {
                                        rowIndex = getRowIndex(commandReadOne[7], commandReadOne[8], false);
                                        if (rowIndex != -1) {
                                            if (KeyPressInformation.Rows[rowIndex][1].ToString() == "1") {
                                                if (commandReadOne[5] == 0xa4) {
                                                    KeyPressInformation.Rows[rowIndex][3] = "4";
                                                } else if (commandReadOne[5] == 0xa5) {
                                                    KeyPressInformation.Rows[rowIndex][3] = "5";
                                                } else if (commandReadOne[5] == 0xa6) {
                                                    KeyPressInformation.Rows[rowIndex][3] = "6";
                                                } else if (commandReadOne[5] == 0xa7) {
                                                    KeyPressInformation.Rows[rowIndex][3] = "7";
                                                } else if (commandReadOne[5] == 0xa8) {
                                                    KeyPressInformation.Rows[rowIndex][3] = "8";
                                                }
                                                KeyPressInformation.Rows[rowIndex][2]= 1;
                                            }
                                        }
                                    }
                                } else {
                                    if(commandReadOne[5] == 0xa9) {
                                        rowIndex = getRowIndex(commandReadOne[7], commandReadOne[8], false);
                                        KeyPressInformation.Rows[rowIndex][3]= "F2";
                                    }
                                }
                            } else {
                                serialPortOne.DiscardInBuffer();
                            }
                        }
                    }catch {}
                }
                if(startEvaluate) {
                    try {
                        length = serialPortOne.BytesToRead;
                        if(length >= 17) {
                            commandReadOne = new byte[length];
                            serialPortOne.Read(commandReadOne, 0, length);
                            // Evaluate replies are 17 bytes starting 0x61 and addressCode, with no
                            // check on byte 2. Bytes 2 to 6 become a score stored as a double in
                            // column 3 for signed-in rows. A -1 from getEvaluate is stored like
                            // any other score.
                            commandReadOne = getByteByCyclicalRedundancyCheck(commandReadOne, 0x61, addressCode, 17);
                            if(commandReadOne.Length == 17) {
                                if(commandReadOne[0] == 0x61 && commandReadOne[1] == addressCode) {
                                    double score = getEvaluate(commandReadOne[2], commandReadOne[3], commandReadOne[4], commandReadOne[5], commandReadOne[6]);
                                    rowIndex = getRowIndex(commandReadOne[7], commandReadOne[8], false);
                                    if (rowIndex != -1) {
                                        if (KeyPressInformation.Rows[rowIndex][1].ToString() == "1") {
                                            KeyPressInformation.Rows[rowIndex][3] = score;
                                            KeyPressInformation.Rows[rowIndex][2] = 1;
                                        }
                                    }
                                }
                            } else {
                                serialPortOne.DiscardInBuffer();
                            }
                        }
                    }catch {}
                }
            }
        }
        /// <summary>
        /// 将分数的五个字节，转换成一个浮点型的分数。
        /// </summary>
        /// <returns>分数。</returns>
        protected double getEvaluate(byte b1, byte b2, byte b3, byte b4, byte b5) {
            try {
                // b1 to b4 are read as eight hexadecimal digits, two per byte, and the low four
                // bits of b5 say how many follow the decimal point. 0x00, 0x00, 0x12, 0x34 with b5
                // 0x02 gives "00001234", then "000012.34", then 12.34. A digit from A to F makes
                // the conversion throw, and the method returns -1. A count of 8 or more leaves the
                // digits whole.
                int decimals = b5 % 16;
                string digits = ConvertHex(b1) + ConvertHex(b2) + ConvertHex(b3) + ConvertHex(b4);
                if (decimals != 0) {
                    if (digits.Length > decimals) {
                        digits = digits.Insert(digits.Length - decimals, ".");
                    }
                }
                // InvariantCulture keeps '.' as the decimal separator whatever the machine's
                // culture is.
                return Convert.ToDouble(digits, System.Globalization.CultureInfo.InvariantCulture);
            } catch {
                return -1;
            }
        }

        /// <summary>
        /// Maps 10 to 15 to "A" to "F" and writes any other value in decimal, so a value above 15
        /// gives more than one character.
        /// </summary>
        private string GetHexChar(int value) {
            string hexChar = string.Empty;
            switch (value) {
                case 10:
                    hexChar = "A";
                    break;
                case 11:
                    hexChar = "B";
                    break;
                case 12:
                    hexChar = "C";
                    break;
                case 13:
                    hexChar = "D";
                    break;
                case 14:
                    hexChar = "E";
                    break;
                case 15:
                    hexChar = "F";
                    break;
                default:
                    hexChar = value.ToString();
                    break;
            }
            return hexChar;
        }
        private string ConvertHex(int value) {
            string hex = string.Empty;
            try {
                // The low digit is built first and the high digit is put in front of it. 0x3A (58)
                // gives 58 % 16 = 10, then "A", then 58 / 16 = 3, then "3A".
                hex = GetHexChar(value % 16) + hex;
                // Only two digits are produced, so callers must pass values from 0 to 255.
                value = value / 16;
                hex = GetHexChar(value) + hex;
            } catch {
                hex = "";
            }
            return hex;
        }
        /// <summary>
        /// 将两个字节的ID，匹配每块器材的ID。
        /// </summary>
        /// <param name="b1">第一个数据。</param>
        /// <param name="b2">第二个数据。</param>
        /// <param name="IsCard">是否是一键通，一键通的是用的器材放置的位置。</param>
        /// <returns>返回所在的下标。</returns>
        private int getRowIndex(byte b1, byte b2, bool IsCard) {
            // Rebuilds the id as high byte * 256 + low byte. It returns the first row, among the
            // first voteMachineCount, whose column 0 text equals that id, or -1. Every call in
            // this class passes IsCard false, so column 0 is searched. Bytes 0x00, 0x05 give id 5
            // and index 4 with the constructor's rows.
            int id = b1 * 256 + b2;
            int indexTo;
            if(IsCard) {
                for(indexTo = 0; indexTo < voteMachineCount; indexTo++) {
                    if(KeyPressInformation.Rows[indexTo][7].ToString() == id.ToString()) {
                        return indexTo;
                    }
                }
            } else {
                for(indexTo = 0; indexTo < voteMachineCount; indexTo++) {
                    if(KeyPressInformation.Rows[indexTo][0].ToString() == id.ToString()) {
                        return indexTo;
                    }
                }
            }
            return -1;
        }
        /// <summary>
        /// 将可能是多个的数据，拼接成一个完整的数据。
        /// </summary>
        /// <param name="readOne">读取的数据。</param>
        /// <param name="byteOne">开始匹配的第一个字节。</param>
        /// <param name="byteTwo">开始匹配的第二个字节。</param>
        /// <param name="byteLength">读取的长度。</param>
        /// <returns></returns>
        private byte[] getByteByCyclicalRedundancyCheck(byte[] readOne, byte byteOne, byte byteTwo, int byteLength) {
            // Reassembles one frame of byteLength bytes that starts with byteOne, byteTwo and ends
            // in a two-byte CRC. Returns the frame, or an empty array when no whole valid frame
            // is found, so callers test the returned length before using it.
            int length = readOne.Length;
            byte[] readData;
            // A read shorter than one frame returns an empty array and leaves any partial frame as
            // it is.
            if(length >= byteLength) {
                // saveByte is reallocated when it is missing or has a different size, which
                // happens after each completed or rejected frame and when the expected reply size
                // changes.
                if(saveByte == null || saveByte.Length != byteLength) {
                    saveByte = new byte[byteLength];
                }
                // A read of exactly one frame that begins with the header is checked in place.
                // Whether the CRC matches or not, any saved partial frame is dropped.
                if(length == byteLength) {
                    if(readOne[0] == byteOne && readOne[1] == byteTwo) {
                        readData = CyclicalRedundancyCheckOne(readOne, false);
                        if(readData[0] == readOne[byteLength - 2] && readData[1] == readOne[byteLength - 1]) {
                            saveByte = new byte[0];
                            saveIndex = 0;
                            return readOne;
                        } else {
                            saveByte = new byte[0];
                            saveIndex = 0;
                            return saveByte;
                        }
                    } else {
                        // With a partial frame pending, the first byteLength - saveIndex bytes of
                        // this read complete it, and the rest of the read is not used. For a
                        // 15-byte frame with 6 bytes saved, readOne[0] to readOne[8] fill
                        // saveByte[6] to saveByte[14].
                        if(saveByte.Length == byteLength && saveIndex != 0) {
                            for(int i = 0; i < byteLength - saveIndex; i++) {
                                saveByte[saveIndex + i] = readOne[i];
                            }
                            readData = CyclicalRedundancyCheckOne(saveByte, false);
                            if(readData[0] == saveByte[byteLength - 2] && readData[1] == saveByte[byteLength - 1]) {
                                readOne = saveByte;
                                saveByte = new byte[0];
                                saveIndex = 0;
                                return readOne;
                            } else {
                                saveByte = new byte[0];
                                saveIndex = 0;
                                return saveByte;
                            }
                        } else {
                            // The scan for the header reads readOne[i + 1], so it stops one byte
                            // before the end. When a header is found, the bytes from it to the end
                            // are kept as a partial frame and an empty array is returned.
                            for(int i = 0; i < byteLength - 1; i++) {
                                if(readOne[i] == byteOne && readOne[i + 1] == byteTwo) {
                                    // Starting from saveIndex 0, a header at i = 9 in a 15-byte
                                    // read saves bytes 9 to 14 and leaves saveIndex at 6.
                                    for(int j = 0; j < (byteLength - i); j++) {
                                        saveByte[j] = readOne[i + j];
                                        saveIndex++;
                                    }
                                    return new byte[0];
                                }
                            }
                        }
                    }
                } else if(length > byteLength) {
                    // When more than one frame's worth is read, the first header with a full frame
                    // after it that passes the CRC is copied out, including a frame that ends
                    // exactly at the end of the buffer.
                    for(int i = 0; i < length - 1; i++) {
                        if(readOne[i] == byteOne && readOne[i + 1] == byteTwo) {
                            if(i + byteLength <= length) {
                                // Bytes after the returned frame, and any further frames in the
                                // same read, are not kept. The caller has already removed them
                                // from the port.
                                for(int j = 0; j < byteLength; j++) {
                                    saveByte[j] = readOne[i + j];
                                }
                                // The frame returned here is saveByte itself, not a copy.
                                readData = CyclicalRedundancyCheckOne(saveByte, false);
                                if(readData[0] == saveByte[byteLength - 2] && readData[1] == saveByte[byteLength - 1]) {
                                    return saveByte;
                                }
                            }
                        }
                    }
                }
            }
            // Also reached when no header in a longer read starts a frame that passes the CRC, or
            // when the exact-length scan finds no header.
            return new byte[0];
        }

        /// <summary>
        /// 确定串口是否存在。
        /// </summary>
        /// <param name="PortName">串口名字。</param>
        /// <returns></returns>
        private Boolean IsPort(string PortName) {
            // Uses an exact, case-sensitive match against the names the system reports. An empty
            // name or an empty list gives false.
            if(PortName != string.Empty){
            string[] portNames = SerialPort.GetPortNames();
            if(portNames.Length > 0){
                    for(int i = 0; i < portNames.Length; i++){
                        if(portNames[i] == PortName){
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// 关闭串口进程。
        /// </summary>
        /// <param name="sp1"></param>
        private void CloseSerialPort(SerialPort sp1) {
            // Clears both buffers before closing; a port that is not open is left alone.
            if(sp1.IsOpen) {
                sp1.DiscardOutBuffer();
                sp1.DiscardInBuffer();
                sp1.Close();
            }
        }
        #endregion
    }
}
