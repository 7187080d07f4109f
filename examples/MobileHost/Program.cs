using MobileHost;

// Runs the mobile client with no phone. The screen is printed as text after each command, and
// typed commands stand for the user's fingers and the phone's camera.
var data = args.Length >= 2 && args[0] == "--data" ? args[1] : Path.Combine(Directory.GetCurrentDirectory(), "phone-data");
Console.WriteLine($"Phone data folder: {Path.GetFullPath(data)}");
var phone = new Phone(data);
const string Help = "commands: tap N|TEXT, select N, type TEXT, back, scan TEXT|@FILE, leave, return, show, quit";
Console.WriteLine(Help);
Console.Write(phone.Screen());

string? line;
while ((line = Console.ReadLine()) != null)
{
    var parts = line.Trim().Split(' ', 2);
    var arg = parts.Length > 1 ? parts[1] : "";
    try
    {
        switch (parts[0].ToLowerInvariant())
        {
            case "": continue;
            case "quit": return;
            case "tap": phone.Tap(arg); break;
            case "select": phone.Select(int.Parse(arg)); break;
            case "type": phone.Type(arg); break;
            case "back": phone.Back(); break;
            case "scan": phone.Scan(arg.StartsWith('@') ? File.ReadAllText(arg[1..]).Trim() : arg); break;
            case "leave": phone.Activate(false); break;
            case "return": phone.Activate(true); break;
            case "show": break;
            default: Console.WriteLine(Help); continue;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine($"! {ex.Message}");
    }
    Console.WriteLine($"> {line}");
    Console.Write(phone.Screen());
}
