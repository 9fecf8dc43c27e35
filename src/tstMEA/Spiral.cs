using Common.SimpleImageProcessing;
using System.Collections.Generic;

namespace tstMEA
{
    public class Spiral
    {
        /// <summary>
        /// Direction 0 is +x, 1 is +y, 2 is -x, 3 is -y, turning one step per change.
        /// </summary>
        int[] xdir = { 1,0,-1,0 };
        int[] ydir = { 0, 1,0, -1};

        int cn;
        int x;
        int y;
        int loc;    // index to value within a cycle
        int index;  // 0 or 1 within a cycle
        int dir;

        /// <summary>
        /// Returns n points on a square spiral starting at the origin, with leg lengths
        /// 1,1,2,2,3,3... From initdir 0: (0,0),(1,0),(1,1),(0,1),(-1,1),(-1,0). If n is 1 or less,
        /// only the origin is returned. A negative initdir leaves dir negative.
        /// </summary>
        public List<DoubleXY> Generate(int initdir, int n)
        {
            var vector = new List<DoubleXY>();

            cn = 1; x = 0; y = 0;
            dir = initdir % 4;
            index = 0; loc = 0;

            vector.Add(new DoubleXY(x, y));
            int cnt = 1;

            while (cnt < n)
            {
                cnt++;

                x = x + xdir[dir];
                y = y + ydir[dir];

                vector.Add(new DoubleXY(x, y));

                loc++;
                if (loc == cn)   // time to change direction
                {
                    loc = 0;
                    dir = (dir + 1) % 4;    // adjust direction
                    index++;                // two indexes per cycle
                }
                if (index == 2)         // are we at the end of the cycle?
                {
                    index = 0;          // start the new cycle
                    cn++;               // next iteration will cover longer distance
                }
            }
            return vector;
        }
    }
}
