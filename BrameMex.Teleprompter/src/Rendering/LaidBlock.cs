using Avalonia.Media;
using BrameMex.Teleprompter.Engine.Script;

namespace BrameMex.Teleprompter.Rendering;

/// <summary>A block, wrapped and measured for one frame.</summary>
public sealed class LaidBlock
{
    public required Block Block { get; init; }

    /// <summary>
    /// Top is the first wrapped line's Y, not the top of any padding above it.
    /// </summary>
    public double Top { get; set; }   // Y of the first wrapped line
    public double Height { get; set; }
    public double X { get; set; }
    public FormattedText? Text { get; set; }

    /// The string <see cref="Text"/> was built from, hidden runs left out; word offsets are mapped into it.
    public string Display { get; set; } = "";

    /// <summary>
    /// Break blocks are told apart by kind alone, with no reference to their text.
    /// </summary>
    public bool IsBreak => Block.Kind == BlockKind.Break;

    /// <summary>False where the block has no height and so draws nothing.</summary>
    public bool Visible => !double.IsNaN(Height) && Height > 0;

    /// <summary>The slide this block belongs to.</summary>
    public int SlideIndex { get; set; }

    public int Words { get; set; }
    /// <summary>
    /// Left null until layout fills it, so it must not be read before the block is laid out.
    /// </summary>
    public double[] WordTops { get; set; } = null!;
    public int FirstWord { get; set; }

    /// <summary>The renderer's own record for the block.</summary>
    public BlockVisual Visual { get; set; } = null!;

    /// <summary>Per-run arrays built in layout: <c>RunStart</c>, <c>RunAt</c> and <c>RunSkip</c>.</summary>
    public int[] RunStart { get; set; } = Array.Empty<int>();

    public int[] RunAt { get; set; } = Array.Empty<int>();
    public int[] RunSkip { get; set; } = Array.Empty<int>();

    /// <summary>
    /// Character ranges (offsets into <see cref="Text"/>'s string) that paint on a
    /// coloured ground.
    /// </summary>
    public List<(int Start, int Length)> Highlights { get; } = new();
}
