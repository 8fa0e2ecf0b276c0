// Stand-in for Unity.Mathematics (bool2): a 2-component bool vector, the result of component-wise comparisons.
namespace Unity.Mathematics
{
    public struct bool2
    {
        public bool x;
        public bool y;

        public bool2(bool x, bool y)
        {
            this.x = x;
            this.y = y;
        }
    }
}
