/*
 * Loads a .rec file as the Param recording of a ModeSession and prints its event and PARAM slot
 * counts. It then prints each row of the table's first sheet with its source line. Last, it lists
 * every event with the wait and the input action playback would use on a 1920x1080 screen. It
 * exits with 2 on too few arguments and 1 when RecFile rejects the recording.
 */
using AutoTask.Core;

// A caller's part: load a recording as the Param one, read the PARAM table, and show what
// playback would send (SendInput is the real caller's) and how long it would wait.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: Example <recording.rec> <table.xls|table.xlsx> [speed]");
    return 2;
}

IReadOnlyList<RecEvent> events;
try
{
    events = RecFile.Read(File.ReadAllBytes(args[0]));
}
catch (InvalidRecFileException exception)
{
    Console.Error.WriteLine($"{args[0]}: {exception.Message}");
    return 1;
}

// Speed is 0 when no third argument is given; PlaybackTests expects speed 0 to wait the recorded
// gap unchanged.
var speed = args.Length > 2 ? int.Parse(args[2]) : 0;

var session = new ModeSession();
session.LoadRecording(AppTarget.Param, events);
var summary = session.SummaryFor(AppTarget.Param);
Console.WriteLine($"Param recording: {summary.EventCount} events, {summary.ParamSlotCount} PARAM slots");

var status = SpreadsheetReader.TryReadFirstSheet(args[1], out var table);
Console.WriteLine($"Table: {status}");
foreach (var row in table.Rows)
{
    Console.WriteLine($"  line {row.Line}: {string.Join(" | ", row.Cells)}");
}

Console.WriteLine($"Playback at speed {speed} on 1920x1080:");
var doubleClickEnds = PlaybackTiming.DoubleClickEndIndexes(events);
for (var i = 0; i < events.Count; i++)
{
    // The first event measures from its own time. Index i - 1 is checked because the event right
    // after a double-click end is the one that holds.
    var previousTime = i == 0 ? events[i].Time : events[i - 1].Time;
    var delay = PlaybackTiming.DelayMs(previousTime, events[i].Time, speed, doubleClickEnds.Contains(i - 1));
    Console.WriteLine($"  {i,3}  wait {delay,5} ms  {Describe(PlaybackMapping.Map(events[i], 1920, 1080))}");
}

return 0;

static string Describe(PlaybackAction action) => action.Kind switch
{
    InputActionKind.KeyDown or InputActionKind.KeyUp =>
        $"{action.Kind} vk=0x{action.VirtualKey:X2} scan=0x{action.ScanCode:X2}",
    InputActionKind.MouseMove => $"{action.Kind} ({action.X},{action.Y}) absolute ({action.AbsoluteX},{action.AbsoluteY})",
    InputActionKind.None => "None",
    _ => $"{action.Kind} ({action.X},{action.Y})",
};
