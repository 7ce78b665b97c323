/*
 * Enumerates redaction styles and box handles for moving, rotating, and resizing by edge or
 * corner.
 */
using FlashView.Core.Domain;

namespace FlashView.Core.Editing;

public enum RedactStyle { Blur, Black, Mosaic }
public enum RedactHandle { None, Move, Rotate, Top, TopRight, Right, BottomRight, Bottom, BottomLeft, Left, TopLeft }
