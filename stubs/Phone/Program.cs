// Phone stand-in: the console program that is the phone here. It starts the real app through
// PhoneHost (as the Android host would) and reads the person's commands from stdin, one a line;
// each command's output is printed, then the prompt, once the app waits for the person again.
using PhoneStandIn;

PhoneOptions options;
try { options = PhoneOptions.Parse(args); }
catch (ArgumentException e) { Console.Error.WriteLine(e.Message); return 2; }

var stdout = Console.Out;
options.Echo = line => { stdout.WriteLine(line); stdout.Flush(); };
var phone = PhoneHost.Start(options);
var prompt = Console.IsInputRedirected ? "ready\n" : "> ";
stdout.Write(prompt);
stdout.Flush();
string command;
while (!phone.Stopped && (command = Console.ReadLine()) != null)
{
    phone.Run(command);
    if (!phone.Stopped) { stdout.Write(prompt); stdout.Flush(); }
}
phone.Stop();
return 0;
