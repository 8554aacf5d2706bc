// The start command: runs the app on the phone stand-in and takes commands from standard input,
// one a line, so that a script can be piped:
//   screen | tap NAME|TEXT | type NAME TEXT | pick NAME INDEX | check NAME on|off
//   select INDEX | answer TEXT | wait SECONDS | quit
// While a dialog waits, the next line is its answer (the text of a button, or the text typed).
// Options: --data DIR (the phone's storage), --mic FILE.wav (what the microphone hears).
using PhoneHost;

string data = Path.Combine(Path.GetTempPath(), "phone"), mic = null;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--data") data = args[i + 1];
    else if (args[i] == "--mic") mic = args[i + 1];
}

using var phone = new Phone(data, mic) { Output = line => Console.WriteLine("* " + line) };
phone.Wait(0.5);
Console.Write(phone.Screen());

string command;
while ((command = Console.ReadLine()) != null)
{
    command = command.Trim();
    if (command.Length == 0 || command.StartsWith('#')) continue;
    Console.WriteLine("> " + command);
    string[] words = command.Split(' ', 3);
    try
    {
        string[] commands = { "screen", "tap", "type", "pick", "check", "select", "answer", "wait", "quit" };
        if (!commands.Contains(words[0]) || (phone.WaitingDialog != null && words[0] != "screen" && words[0] != "wait" && words[0] != "quit"))
        {
            // Not a command: the answer to the dialog that is waiting or about to show.
            phone.WaitFor(() => phone.WaitingDialog != null, 5);
            phone.Answer(words[0] == "answer" ? command.Substring(7) : command);
            phone.Wait(0.2);
            continue;
        }
        switch (words[0])
        {
            case "screen": Console.Write(phone.Screen()); break;
            case "tap": phone.Tap(command.Substring(4)); break;
            case "type": phone.Type(words[1], words.Length > 2 ? words[2] : ""); break;
            case "pick": phone.Pick(words[1], int.Parse(words[2])); break;
            case "check": phone.Check(words[1], words[2] == "on"); break;
            case "select": phone.Select(int.Parse(words[1])); break;
            case "wait": phone.Wait(double.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture)); break;
            case "quit": return;
        }
        phone.Wait(0.2);
    }
    catch (Exception e)
    {
        Console.WriteLine("error: " + e.Message);
    }
}
