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

        // linear between the two points of Table (sorted by x) around x; past its ends, along its first or last segment
        public static double GetY(TPoints[] Table, double x)
        {
            int i = 1;
            while (i < Table.Length - 1 && x > Table[i].x)
                i++;
            return Table[i - 1].y + (x - Table[i - 1].x) * (Table[i].y - Table[i - 1].y) / (Table[i].x - Table[i - 1].x);
        }
    }

}
