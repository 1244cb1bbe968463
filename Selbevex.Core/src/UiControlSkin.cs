/*
 * Lists seven control skins, numbered in order from zero to six.
 */
namespace Selbevex.Core
{
    public enum UiControlSkin
    {
        Flat = 0,
        Soft = 1,
        Hardware = 2,
        Amp = 3,
        Neon = 4,
        Pixel = 5,
        Modern = 6
    }
}
