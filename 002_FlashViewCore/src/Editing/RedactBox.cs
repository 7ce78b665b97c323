using FlashView.Core.Domain;

namespace FlashView.Core.Editing;

public enum RedactStyle { Blur, Black, Mosaic }
public enum RedactHandle { None, Move, Rotate, N, NE, E, SE, S, SW, W, NW }
