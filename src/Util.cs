/*
 * Rounds sizes up to alignment and zero-pads writer streams to offsets.
 */
namespace Lorlevio;

internal static class Util
{
    public static int Align(int v, int a) => (v + a - 1) / a * a;

    public static void PadTo(BinaryWriter w, long pos)
    {
        while (w.BaseStream.Position < pos) w.Write((byte)0);
    }
}
