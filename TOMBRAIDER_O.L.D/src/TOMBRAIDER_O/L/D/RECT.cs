/*
 * Holds a rectangle as four integer edge coordinates.
 */
namespace TOMBRAIDER_O.L.D
{
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
