namespace Jalnovo.Application.Printing;

/// <summary>
/// One receipt, in the two shapes it has until a printer is actually asked for one: the ESC/POS
/// bytes every printer Jalnovo talks to understands, and a plain-text rendering of the same thing —
/// built once where the layout lives, because the window preview and a printer's raw port are the
/// same receipt and would otherwise keep drifting apart.
/// </summary>
public sealed record PrintDocument(byte[] EscPos, string Text);
