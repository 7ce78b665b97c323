/*
 * Look option pairing a display name with a factory that builds its Lut3D; ToString yields the
 * name for list display.
 */
using System;
using FlashView.Core.Editing;

namespace FlashView.App.ViewModels;

public sealed record EditLookChoice(string Name, Func<Lut3D> CreateLut)
{
    public bool IsBlackWhite { get; init; }

    public override string ToString() => Name;
}
