// The example's command loop: one command a line from standard input, see README.md.
using System;

// Reads standard input one line at a time, treating the first word as a command and the rest as
// its arguments. It calls the matching method on a single Game built from the save path and prints
// the result until input ends.
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- SAVE");
    // Exits with code 2 when the save path is missing, and with 0 at the end of input.
    return 2;
}
Game game = new Game(args[0]);
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0)
        continue;
    // Echoes piped commands, so the output reads as a transcript.
    if (Console.IsInputRedirected)
        Console.WriteLine("> " + line.Trim());
    try
    {
        switch (w[0])
        {
            case "editor": Console.WriteLine(game.Load(GameScenes.EDITOR)); break;
            case "flight": Console.WriteLine(game.Load(GameScenes.FLIGHT)); break;
            case "run": Console.WriteLine(game.Run(int.Parse(w[1]))); break;
            case "click": Console.WriteLine(game.Click(w[1], w.Length > 2 ? int.Parse(w[2]) : 1)); break;
            case "show": Console.Write(game.Show()); break;
            case "gui": Console.Write(game.Gui()); break;
            // press and drag set the GUI input before drawing, so it reaches the next matching
            // button or dragged window.
            case "press": UnityEngine.GUI.click = w[1]; Console.Write(game.Gui()); break;
            case "drag": UnityEngine.GUI.dragX = float.Parse(w[1]); UnityEngine.GUI.dragY = float.Parse(w[2]); Console.Write(game.Gui()); break;
            case "save": Console.WriteLine(game.Save()); break;
            case "detach": Console.WriteLine(game.Detach(w[1])); break;
            default: Console.WriteLine("commands: editor, flight, run N, click NAME [K], show, gui, press TEXT, drag DX DY, save, detach PART"); break;
        }
    }
    catch (Exception e)
    {
        // A missing or unparsable argument ends only that command; the loop goes on.
        Console.WriteLine("error: " + e.Message);
    }
}
return 0;
