namespace MelsaNex.IslandTools;

/// <summary>How a press and drag paints, in the order of the tool buttons (tool.0 .. tool.7).</summary>
internal enum EditTool { Point, Line, Rect, Square, Circle, Oval, Fill, Spray }
