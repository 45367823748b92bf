// example PORT MODE [TEXT...]: signs the keypads in, then runs MODE (2 vote, TEXT the title to
// download when given; 3 election, TEXT the number to choose and then the names; 4 examine;
// 5 evaluate), printing the results after a line on standard input each time.
using System;
using System.Data;
using System.Linq;
using System.Threading;
using SerialPortClassLibrary;

if (args.Length < 2) {
    Console.Error.WriteLine("usage: example PORT MODE [TEXT...]");
    return 2;
}
int mode = int.Parse(args[1]);
string[] text = args.Skip(2).ToArray();
var keypads = new SerialPortClass(args[0]);

keypads.StartCollect(1);
Console.WriteLine("signing in; press Enter to end sign-in");
Console.ReadLine();
Console.WriteLine(keypads.VoteState);
DataRow[] signedIn = keypads.KeyPressInformation.Select("IsSignIn = '1'");
Console.WriteLine("signed in: " + string.Join(" ", signedIn.Select(row => row["VoteMachineId"])));
keypads.EndCollect(1);

if (mode == 2) {
    keypads.StartCollect(2, text.Length > 0, false, string.Join(" ", text));
} else if (mode == 3) {
    keypads.StartCollect(3, text.Skip(1).ToArray(), int.Parse(text[0]));
} else {
    keypads.StartCollect(mode);
}
Console.WriteLine("collecting; press Enter to end");
Console.ReadLine();
Console.WriteLine(keypads.VoteState);
foreach (DataRow row in signedIn) {
    object data = row["VoteData"];
    Console.WriteLine(row["VoteMachineId"] + ": IsVote " + row["IsVote"] + ", VoteData "
        + (data is byte[] bytes ? Convert.ToHexString(bytes) : data));
}
keypads.EndCollect(mode);
keypads.CloseMachine();
Thread.Sleep(1000);
return 0;
