// Stand-in for the phone's screen and touch: reads one command a line (PHONE.md) until quit or the end of input.
var phone = StandIn.Phone.Start(args.Length > 0 ? args[0] : "phone-data");
string? line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
    phone.Run(line);
phone.Stop();
return 0;
