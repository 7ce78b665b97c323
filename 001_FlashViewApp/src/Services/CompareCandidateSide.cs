/*
 * Names which side, left or right, a compare candidate occupies.
 */
namespace FlashView.App.Services;

public enum CompareCandidateSide
{
    Left,
    Right,
}
