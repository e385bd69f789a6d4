// Stand-in for UnityEngine.TouchScreenKeyboard's selection and UnityEngine.RangeInt.
namespace UnityEngine
{
    public partial class TouchScreenKeyboard
    {
        public RangeInt selection { get; set; }
    }

    public struct RangeInt
    {
        public int start;
        public int length;
        public int end => start + length;

        public RangeInt(int start, int length)
        {
            this.start = start;
            this.length = length;
        }
    }
}
