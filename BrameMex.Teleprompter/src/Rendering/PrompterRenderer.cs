/*
 * Avalonia controls that draw teleprompter text in scrolling layers, plus a record of values drawn
 * over that text. BlockVisual draws one laid-out block by handing its drawing context to
 * PrompterLayout.DrawBlock, and PaintLayer runs any drawing callback it is given. ScrollLayer
 * holds both kinds as visual children and moves them all together with one vertical translation.
 * It places each BlockVisual at its block's own top and height, and stretches every other child
 * over the whole content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using BrameMex.Teleprompter.Engine;

namespace BrameMex.Teleprompter.Rendering;

/// <summary>State drawn over the text.</summary>
public sealed record OverlayState
{
    public string   CornerText    { get; init; }
    public double   Progress      { get; init; } = -1;
    public int      Countdown     { get; init; }
    public bool     Blackout      { get; init; }
    public string   Banner        { get; init; }
    public bool     ShowReadingLine { get; init; } = true;
    public bool     ShowCameraMark  { get; init; }
}

public sealed class BlockVisual : Control
{
    private readonly PrompterLayout _layout;
    public LaidBlock Block { get; }
    public BlockVisual(PrompterLayout layout, LaidBlock block)
    {
        _layout = layout;
        Block = block;
        IsHitTestVisible = false;
    }
    public override void Render(DrawingContext context) => _layout.DrawBlock(context, Block);
}

internal sealed class PaintLayer : Control
{
    private readonly Action<DrawingContext> _paint;
    public PaintLayer(Action<DrawingContext> paint) { _paint = paint; IsHitTestVisible = false; }
    public override void Render(DrawingContext context) => _paint(context);
}

internal sealed class ScrollLayer : Control
{
    /// <summary>
    /// Shift reads and writes this transform's Y, so scrolling moves every child without a new
    /// arrange pass.
    /// </summary>
    private readonly TranslateTransform _shift = new();
    public ScrollLayer()
    {
        RenderTransform = _shift;
        RenderTransformOrigin = RelativePoint.TopLeft;
        IsHitTestVisible = false;
    }
    public double Shift { get => _shift.Y; set => _shift.Y = value; }

    public void Add(Control child, int index = -1)
    {
        // A negative or too-large index appends: with 3 children, index 5 adds at the end.
        if (index < 0 || index > VisualChildren.Count) VisualChildren.Add(child);
        else VisualChildren.Insert(index, child);
        InvalidateArrange();
    }

    public void Remove(Control child) => VisualChildren.Remove(child);

    public int Count => VisualChildren.Count;
    public double ContentHeight { get; set; }

    public void Clear(params Control[] keep)
    {
        // Walks backwards so RemoveAt does not shift the children still to be checked.
        for (var i = VisualChildren.Count - 1; i >= 0; i--)
        {
            if (!keep.Contains(VisualChildren[i])) VisualChildren.RemoveAt(i);
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (var child in VisualChildren.OfType<Control>()) child.Measure(Size.Infinity);
        // Children are measured with unlimited space, but the layer reports zero size for itself.
        return default;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (var child in VisualChildren.OfType<Control>())
        {
            if (child is BlockVisual bv)
                child.Arrange(new Rect(0, bv.Block.Top, finalSize.Width, Math.Max(1, bv.Block.Height)));
            else
                child.Arrange(new Rect(0, 0, finalSize.Width, Math.Max(finalSize.Height, ContentHeight)));
        }
        return finalSize;
    }
}
