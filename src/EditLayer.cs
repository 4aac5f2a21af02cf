namespace MelsaNex.IslandTools;

/// <summary>What a click on the map edits, in the order of the layer buttons (layer.0 .. layer.3).</summary>
internal enum EditLayer { Ground, Nature, Buildings, Hills }
