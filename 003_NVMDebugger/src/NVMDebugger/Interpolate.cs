namespace NVMDebugger
{
    class Interpolate
    {
        public struct TPoints
        {
            public double x,y;
            public TPoints(double a, double b)
            { x = a; y = b; }
        }

        public static double GetY(TPoints[] Table, double x)
        {

            return x;
        }
    }

}
