/*
 * Builds the inline SVG markup for the UI's icons. Each public member hands a fixed fragment of
 * path, rect, circle or ellipse elements to one private helper. The helper wraps the fragment in
 * an svg element on a 24-unit coordinate box, sized by the caller and stroked in currentColor so
 * the icon takes the text colour around it. Members return MarkupString, so Razor writes the
 * markup out as HTML instead of encoding it as text. Nothing is cached or shared: every call
 * builds a new string.
 */
using Microsoft.AspNetCore.Components;

namespace HFTTrader.Ui;

/// <summary>
/// Inline SVG icons drawn in currentColor. Path data from lucide-static 1.87.0 (ISC licence,
/// Copyright (c) 2026 Lucide Icons and Contributors; Chevron, Code, Database, Dollar, Download, Info,
/// Plus, Radio, Search and X derive from Feather, MIT licence, Copyright (c) 2013-present Cole Bemis).
/// Permission to use, copy, modify, and/or distribute this software for any purpose with or without
/// fee is hereby granted, provided that the above copyright notice and this permission notice appear
/// in all copies. THE SOFTWARE IS PROVIDED "AS IS" WITHOUT WARRANTY OF ANY KIND.
/// </summary>
public static class Icons
{
    /// <summary>
    /// Wraps body in the svg element. Width and height both take size while the viewBox stays 0 0
    /// 24 24, so the same 24-unit drawing scales to any size: at 14 one unit is about 0.58 pixels,
    /// at 16 about 0.67. No fill, a stroke width of 2, and round caps and joins give every icon the
    /// same outline look. The class attribute is "icon" followed by cls; a null cls gives "icon "
    /// with nothing after the space. Both body and cls go into the markup exactly as passed,
    /// without encoding. aria-hidden keeps screen readers from announcing the graphic.
    /// </summary>
    private static MarkupString Svg(string body, int size, string? cls) => new(
        $"<svg class=\"icon {cls}\" width=\"{size}\" height=\"{size}\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\">{body}</svg>");

    /// <summary>
    /// Logo is a property rather than a method, so its size is fixed at 16 and its class attribute
    /// is always "icon logo". Every read builds a fresh MarkupString.
    /// </summary>
    public static MarkupString Logo => Svg("<path d='M9 5v4'/><rect width='4' height='6' x='7' y='9' rx='1'/><path d='M9 15v2'/><path d='M17 3v2'/><rect width='4' height='8' x='15' y='5' rx='1'/><path d='M17 13v3'/><path d='M3 3v16a2 2 0 0 0 2 2h16'/>", 16, "logo");
    /// <summary>
    /// Every icon method defaults to size 14 and no extra class. Passing cls appends to the base
    /// class: Activity(20, "muted") gives class "icon muted" with width and height 20.
    /// </summary>
    public static MarkupString Activity(int size = 14, string? cls = null) => Svg("<path d='M22 12h-2.48a2 2 0 0 0-1.93 1.46l-2.35 8.36a.25.25 0 0 1-.48 0L9.24 2.18a.25.25 0 0 0-.48 0l-2.35 8.36A2 2 0 0 1 4.49 12H2'/>", size, cls);
    /// <summary>
    /// Fragments quote their attributes with single quotes so they fit in C# double-quoted strings
    /// without escaping. The wrapper uses escaped double quotes instead, and HTML accepts both
    /// forms.
    /// </summary>
    public static MarkupString Alert(int size = 14, string? cls = null) => Svg("<path d='m21.73 18-8-14a2 2 0 0 0-3.48 0l-8 14A2 2 0 0 0 4 21h16a2 2 0 0 0 1.73-3'/><path d='M12 9v4'/><path d='M12 17h.01'/>", size, cls);
    public static MarkupString Book(int size = 14, string? cls = null) => Svg("<path d='M12 5v16'/><path d='M20.001 19A2 2 0 0 0 22 17V5a2 2 0 0 0-1.999-2L16 3.002A5 5 0 0 0 12 5a5 5 0 0 0-4-2H4a2 2 0 0 0-2 2v12a2 2 0 0 0 1.999 2H8a5 5 0 0 1 4 2 5 5 0 0 1 4-2z'/>", size, cls);
    public static MarkupString Chevron(int size = 14, string? cls = null) => Svg("<path d='m9 18 6-6-6-6'/>", size, cls);
    public static MarkupString Code(int size = 14, string? cls = null) => Svg("<path d='m16 18 6-6-6-6'/><path d='m8 6-6 6 6 6'/>", size, cls);
    public static MarkupString Copy(int size = 14, string? cls = null) => Svg("<rect width='14' height='14' x='8' y='8' rx='2' ry='2'/><path d='M4 16c-1.1 0-2-.9-2-2V4c0-1.1.9-2 2-2h10c1.1 0 2 .9 2 2'/>", size, cls);
    /// <summary>
    /// The wrapper takes any SVG child elements, not only paths: this one combines an ellipse with
    /// two paths.
    /// </summary>
    public static MarkupString Database(int size = 14, string? cls = null) => Svg("<ellipse cx='12' cy='5' rx='9' ry='3'/><path d='M3 5v14a9 3 0 0 0 18 0V5'/><path d='M3 12a9 3 0 0 0 18 0'/>", size, cls);
    public static MarkupString Dollar(int size = 14, string? cls = null) => Svg("<path d='M12 3v18'/><path d='M17 5H9.5a1 1 0 0 0 0 7h5a1 1 0 0 1 0 7H6'/>", size, cls);
    public static MarkupString Download(int size = 14, string? cls = null) => Svg("<path d='M12 15V3'/><path d='M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4'/><path d='m7 10 5 5 5-5'/>", size, cls);
    public static MarkupString Eye(int size = 14, string? cls = null) => Svg("<path d='M2.062 12.348a1 1 0 0 1 0-.696 10.75 10.75 0 0 1 19.876 0 1 1 0 0 1 0 .696 10.75 10.75 0 0 1-19.876 0'/><circle cx='12' cy='12' r='3'/>", size, cls);
    public static MarkupString Filter(int size = 14, string? cls = null) => Svg("<path d='M10 20a1 1 0 0 0 .553.895l2 1A1 1 0 0 0 14 21v-7a2 2 0 0 1 .517-1.341L21.74 4.67A1 1 0 0 0 21 3H3a1 1 0 0 0-.742 1.67l7.225 7.989A2 2 0 0 1 10 14z'/>", size, cls);
    public static MarkupString Folder(int size = 14, string? cls = null) => Svg("<path d='M20 20a2 2 0 0 0 2-2V8a2 2 0 0 0-2-2h-7.9a2 2 0 0 1-1.69-.9L9.6 3.9A2 2 0 0 0 7.93 3H4a2 2 0 0 0-2 2v13a2 2 0 0 0 2 2Z'/>", size, cls);
    public static MarkupString Format(int size = 14, string? cls = null) => Svg("<path d='M21 5H3'/><path d='M15 12H3'/><path d='M17 19H3'/>", size, cls);
    public static MarkupString Gear(int size = 14, string? cls = null) => Svg("<path d='M9.671 4.136a2.34 2.34 0 0 1 4.659 0 2.34 2.34 0 0 0 3.319 1.915 2.34 2.34 0 0 1 2.33 4.033 2.34 2.34 0 0 0 0 3.831 2.34 2.34 0 0 1-2.33 4.033 2.34 2.34 0 0 0-3.319 1.915 2.34 2.34 0 0 1-4.659 0 2.34 2.34 0 0 0-3.32-1.915 2.34 2.34 0 0 1-2.33-4.033 2.34 2.34 0 0 0 0-3.831A2.34 2.34 0 0 1 6.35 6.051a2.34 2.34 0 0 0 3.319-1.915'/><circle cx='12' cy='12' r='3'/>", size, cls);
    /// <summary>
    /// Four 7-unit squares placed at 3 and 14 on each axis. That leaves a 4-unit gap between
    /// neighbours (3 + 7 = 10, and the next square starts at 14) and a 3-unit margin to every edge.
    /// </summary>
    public static MarkupString Grid(int size = 14, string? cls = null) => Svg("<rect width='7' height='7' x='3' y='3' rx='1'/><rect width='7' height='7' x='14' y='3' rx='1'/><rect width='7' height='7' x='14' y='14' rx='1'/><rect width='7' height='7' x='3' y='14' rx='1'/>", size, cls);
    /// <summary>
    /// A radius-10 circle centred at 12,12 with a 2-unit stroke reaches from 1 to 23, so it just
    /// fits inside the 24-unit box. StopCircle uses the same outer circle.
    /// </summary>
    public static MarkupString Info(int size = 14, string? cls = null) => Svg("<circle cx='12' cy='12' r='10'/><path d='M12 16v-4'/><path d='M12 8h.01'/>", size, cls);
    public static MarkupString Layers(int size = 14, string? cls = null) => Svg("<path d='M12.83 2.18a2 2 0 0 0-1.66 0L2.6 6.08a1 1 0 0 0 0 1.83l8.58 3.91a2 2 0 0 0 1.66 0l8.58-3.9a1 1 0 0 0 0-1.83z'/><path d='M2 12a1 1 0 0 0 .58.91l8.6 3.91a2 2 0 0 0 1.65 0l8.58-3.9A1 1 0 0 0 22 12'/><path d='M2 17a1 1 0 0 0 .58.91l8.6 3.91a2 2 0 0 0 1.65 0l8.58-3.9A1 1 0 0 0 22 17'/>", size, cls);
    /// <summary>
    /// Segments such as h.01 are almost zero in length. With round caps the 2-unit stroke extends
    /// one unit past each end, so each one shows as a dot. Alert and Info draw their dots the same
    /// way.
    /// </summary>
    public static MarkupString List(int size = 14, string? cls = null) => Svg("<path d='M3 5h.01'/><path d='M3 12h.01'/><path d='M3 19h.01'/><path d='M8 5h13'/><path d='M8 12h13'/><path d='M8 19h13'/>", size, cls);
    public static MarkupString Maximize(int size = 14, string? cls = null) => Svg("<path d='M15 3h6v6'/><path d='m21 3-7 7'/><path d='m3 21 7-7'/><path d='M9 21H3v-6'/>", size, cls);
    /// <summary>
    /// PanelB, PanelL and PanelR share the same 18-unit rounded frame and differ only in one
    /// divider line: horizontal at y 15, vertical at x 9, or vertical at x 15.
    /// </summary>
    public static MarkupString PanelB(int size = 14, string? cls = null) => Svg("<rect width='18' height='18' x='3' y='3' rx='2'/><path d='M3 15h18'/>", size, cls);
    public static MarkupString PanelL(int size = 14, string? cls = null) => Svg("<rect width='18' height='18' x='3' y='3' rx='2'/><path d='M9 3v18'/>", size, cls);
    public static MarkupString PanelR(int size = 14, string? cls = null) => Svg("<rect width='18' height='18' x='3' y='3' rx='2'/><path d='M15 3v18'/>", size, cls);
    public static MarkupString Pencil(int size = 14, string? cls = null) => Svg("<path d='M21.174 6.812a1 1 0 0 0-3.986-3.987L3.842 16.174a2 2 0 0 0-.5.83l-1.321 4.352a.5.5 0 0 0 .623.622l4.353-1.32a2 2 0 0 0 .83-.497z'/><path d='m15 5 4 4'/>", size, cls);
    public static MarkupString Play(int size = 14, string? cls = null) => Svg("<path d='M5 5a2 2 0 0 1 3.008-1.728l11.997 6.998a2 2 0 0 1 .003 3.458l-12 7A2 2 0 0 1 5 19z'/>", size, cls);
    public static MarkupString Plug(int size = 14, string? cls = null) => Svg("<path d='M12 22v-5'/><path d='M15 8V2'/><path d='M17 8a1 1 0 0 1 1 1v4a4 4 0 0 1-4 4h-4a4 4 0 0 1-4-4V9a1 1 0 0 1 1-1z'/><path d='M9 8V2'/>", size, cls);
    /// <summary>
    /// Two 14-unit lines from 5 to 19, crossing at the centre 12,12.
    /// </summary>
    public static MarkupString Plus(int size = 14, string? cls = null) => Svg("<path d='M5 12h14'/><path d='M12 5v14'/>", size, cls);
    public static MarkupString Radio(int size = 14, string? cls = null) => Svg("<path d='M16.247 7.761a6 6 0 0 1 0 8.478'/><path d='M19.075 4.933a10 10 0 0 1 0 14.134'/><path d='M4.925 19.067a10 10 0 0 1 0-14.134'/><path d='M7.753 16.239a6 6 0 0 1 0-8.478'/><circle cx='12' cy='12' r='2'/>", size, cls);
    public static MarkupString Refresh(int size = 14, string? cls = null) => Svg("<path d='M3 12a9 9 0 0 1 9-9 9.75 9.75 0 0 1 6.74 2.74L21 8'/><path d='M21 3v5h-5'/><path d='M21 12a9 9 0 0 1-9 9 9.75 9.75 0 0 1-6.74-2.74L3 16'/><path d='M8 16H3v5'/>", size, cls);
    public static MarkupString Scroll(int size = 14, string? cls = null) => Svg("<path d='M15 12h-5'/><path d='M15 8h-5'/><path d='M19 17V5a2 2 0 0 0-2-2H4'/><path d='M8 21h12a2 2 0 0 0 2-2v-1a1 1 0 0 0-1-1H11a1 1 0 0 0-1 1v1a2 2 0 1 1-4 0V5a2 2 0 1 0-4 0v2a1 1 0 0 0 1 1h3'/>", size, cls);
    public static MarkupString Search(int size = 14, string? cls = null) => Svg("<path d='m21 21-4.34-4.34'/><circle cx='11' cy='11' r='8'/>", size, cls);
    public static MarkupString Sigma(int size = 14, string? cls = null) => Svg("<path d='M18 7V5a1 1 0 0 0-1-1H6.5a.5.5 0 0 0-.4.8l4.5 6a2 2 0 0 1 0 2.4l-4.5 6a.5.5 0 0 0 .4.8H17a1 1 0 0 0 1-1v-2'/>", size, cls);
    public static MarkupString Star(int size = 14, string? cls = null) => Svg("<path d='M11.525 2.295a.53.53 0 0 1 .95 0l2.31 4.679a2.12 2.12 0 0 0 1.595 1.16l5.166.756a.53.53 0 0 1 .294.904l-3.736 3.638a2.12 2.12 0 0 0-.611 1.878l.882 5.14a.53.53 0 0 1-.771.56l-4.618-2.428a2.12 2.12 0 0 0-1.973 0L6.396 21.01a.53.53 0 0 1-.77-.56l.881-5.139a2.12 2.12 0 0 0-.611-1.879L2.16 9.795a.53.53 0 0 1 .294-.906l5.165-.755a2.12 2.12 0 0 0 1.597-1.16z'/>", size, cls);
    public static MarkupString StopCircle(int size = 14, string? cls = null) => Svg("<circle cx='12' cy='12' r='10'/><rect x='9' y='9' width='6' height='6' rx='1'/>", size, cls);
    public static MarkupString Sun(int size = 14, string? cls = null) => Svg("<circle cx='12' cy='12' r='4'/><path d='M12 2v2'/><path d='M12 20v2'/><path d='m4.93 4.93 1.41 1.41'/><path d='m17.66 17.66 1.41 1.41'/><path d='M2 12h2'/><path d='M20 12h2'/><path d='m6.34 17.66-1.41 1.41'/><path d='m19.07 4.93-1.41 1.41'/>", size, cls);
    public static MarkupString Table(int size = 14, string? cls = null) => Svg("<path d='M12 3v18'/><rect width='18' height='18' x='3' y='3' rx='2'/><path d='M3 9h18'/><path d='M3 15h18'/>", size, cls);
    public static MarkupString Ticket(int size = 14, string? cls = null) => Svg("<path d='M2 9a3 3 0 0 1 0 6v2a2 2 0 0 0 2 2h16a2 2 0 0 0 2-2v-2a3 3 0 0 1 0-6V7a2 2 0 0 0-2-2H4a2 2 0 0 0-2 2Z'/><path d='M13 5v2'/><path d='M13 17v2'/><path d='M13 11v2'/>", size, cls);
    /// <summary>
    /// Two diagonals from 6 to 18 on both axes, crossing at the centre like Plus but turned 45
    /// degrees.
    /// </summary>
    public static MarkupString X(int size = 14, string? cls = null) => Svg("<path d='M18 6 6 18'/><path d='m6 6 12 12'/>", size, cls);
}
