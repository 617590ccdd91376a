/*
 * Immutable set of resolved chart colors, with per-series accent colors held apart in an init-only
 * array.
 */
using System.Drawing;

namespace HFTTrader.Ui;

public sealed record ChartPalette(Color Bg, Color Text, Color Grid, Color Border,
                                  Color Crosshair, Color CrosshairLabel,
                                  Color Bid, Color Ask, Color Up, Color Down, Color Gray)
{
    public Color[] Series { get; init; } = [];
}
