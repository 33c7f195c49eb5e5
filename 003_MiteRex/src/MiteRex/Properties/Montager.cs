/*
 * Builds and walks an indexed table of XY stage positions for montage and sequence imaging.
 * Positions are stored in dict under keys 0, 1, 2 …, and maxPosition holds their count. They are
 * either generated as a grid from a home point and spacing, or copied from a supplied list.
 * position is the shared cursor: GetPositionPoints and SetPosition set it directly, PositionNext
 * wraps from the last entry back to 0, and PositionPrevious stops at 0. A separate pair of calls,
 * Image1PosAdd then Image2PosAdd, measures the single-axis distance between two points.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Xml.Serialization;

namespace MiteRex.Properties
{
    public class Montager
    {
        public int XImages;
        public int YImages;
        decimal[] Image1Pos;
        decimal[] Image2Pos;
        /// <summary>
        /// Builds the montage grid positions from a home point and the spacing between images
        /// </summary>
        /// <param name="X"></param>
        /// <param name="Y"></param>
        /// <param name="space"></param>
        /// <param name="Home"></param>
        public void CalculatePositions(int X, int Y, decimal[] space, decimal[] Home)
        {
            // Stores the raw spacing, resets the cursor and replaces the whole position table.
            Space = space;
            position = 0;
            XImages = X;
            YImages = Y;
            decimal[] A = new decimal[2];

            dict = new Dictionary<decimal, decimal[]>();

            int p = 0;
            // X is the outer loop, so entries run down each column first and index p = x * Y + y.
            // With X=2, Y=3, Home {10,20} and space {5,4}: 0→(10,20), 1→(10,24), 2→(10,28),
            // 3→(15,20), and 5→(15,28).
            for (int x = 0; x < Convert.ToDecimal(X); x++)
            {
                for (int y = 0; y < Convert.ToDecimal(Y); y++)
                {
                    A = new decimal[2];
                    decimal tx = Home[0] + (space[0] * x);
                    decimal ty = Home[1] + (space[1] * y);

                    A[0] = tx;
                    A[1] = ty;


                    dict.Add(p, A);
                    Console.WriteLine("Montage position added(" + p.ToString() + "," + A[0].ToString() + "/" + A[1].ToString() + ")");
                    p++;
                    // Ends at X*Y. If X or Y is zero the loop body never runs, dict stays empty,
                    // and maxPosition keeps its earlier value.
                    maxPosition = p;
                }
            }
        }
        public void CalculatePositions(int X, int Y, decimal[] space, decimal[] Home, decimal Magnification)
        {
            // Spacing is divided by Magnification before use; for example, space {100,80} at
            // magnification 2 gives steps of {50,40}. A zero magnification throws
            // DivideByZeroException.
            Space = new decimal[2] { space[0] / Magnification, space[1] / Magnification };
            position = 0;
            XImages = X;
            YImages = Y;
            decimal[] A = new decimal[2];

            dict = new Dictionary<decimal, decimal[]>();

            int p = 0;
            for (int x = 0; x < Convert.ToDecimal(X); x++)
            {
                for (int y = 0; y < Convert.ToDecimal(Y); y++)
                {
                    A = new decimal[2];
                    decimal tx = Home[0] + (Space[0] * x);
                    decimal ty = Home[1] + (Space[1] * y);

                    A[0] = tx;
                    A[1] = ty;


                    dict.Add(p, A);
                    Console.WriteLine("Montage position added(" + p.ToString() + "," + A[0].ToString() + "/" + A[1].ToString() + ")");
                    p++;
                    maxPosition = p;
                }
            }
        }
        /// <summary>
        /// If you draw out your positions you need to work out how many columns and rows you have been given these three parameters
        /// </summary>
        /// <returns></returns>
        public int[] CalculateImageCount(decimal[] spaceBetweenPoints, decimal[] startPoint, decimal[] endPoint)
        {
            // Counts intervals, not points. Start (0,0), end (25,10) and spacing (10,4) give
            // ceil(2.5)=3 columns and ceil(2.5)=3 rows, while a 20-wide span at spacing 10 gives
            // 2. The result is returned as {columns, rows}.
            decimal width = Math.Abs(endPoint[0] - startPoint[0]);
            decimal height = Math.Abs(endPoint[1] - startPoint[1]);
            int cols = (int)Math.Ceiling((double)width / (double)spaceBetweenPoints[0]);
            int rows = (int)Math.Ceiling((double)height / (double)spaceBetweenPoints[1]);

            return new int[2] { cols, rows };
        }
        public void AddSequencePositions(List<decimal[]> Positions)
        {
            // Replaces the table with the list in order, using keys 0..n-1. The arrays are stored
            // by reference, and position is not reset.
            dict = new Dictionary<decimal, decimal[]>();
            int p = 0;
            foreach (var Position in Positions)
            {

                dict.Add(p, Position);
                Console.WriteLine("i=  " + Position[0] + "   " + Position[1]);
                p++;
                maxPosition = p;

            }
        }

        public void UpdateSequencePosition(decimal[] Position, int Index)
        {
            // Only existing indices are replaced; an index outside the table is ignored without
            // error.
            if (dict.ContainsKey(Index))
            {
                dict[Index] = Position;
            }
        }

        public void Image1PosAdd(decimal[] pos)
        {
            Image1Pos = pos;
        }
        /// <summary>
        /// For working out the distance between two points, from the previous image
        /// </summary>
        /// <param name="pos"></param>
        public decimal Image2PosAdd(decimal[] pos)
        {
            // Image1PosAdd must have been called first, because CalculateDistance reads both
            // stored points.
            Image2Pos = pos;

            return CalculateDistance();

        }
        private decimal CalculateDistance()
        {

            // Sums the per-axis differences, which holds only for moves along one axis. (0,0) to
            // (0,7) gives 7, while (1,0) to (2,3) throws.
            decimal XDistance = Math.Abs(Image1Pos[0] - Image2Pos[0]);
            decimal YDistance = Math.Abs(Image1Pos[1] - Image2Pos[1]);

            decimal FinalDistance = XDistance + YDistance;

            if (XDistance != 0 && YDistance != 0) { throw new Exception("Only one motor can move in calculating distance"); }
            return FinalDistance;
        }

        /// <summary>
        /// The index position
        /// </summary>
        /// <param name="Position"></param>
        public void SetPosition(int Position)
        {
            // No range check is made; PositionNext and PositionPrevious start from whatever index
            // is set here.
            position = Position;
        }
        /// <summary>
        /// The index position
        /// </summary>
        /// <param name="Position"></param>
        public decimal[] GetPositionPoints(int Position)
        {
            // Also moves the cursor. An empty table returns {0,0}, and a non-empty table without
            // this key throws KeyNotFoundException. The returned array is a new copy of the stored
            // coordinates.
            position = Position;
            decimal[] Pos = new decimal[2];
            if (dict.Count > 0)
            {
                Pos[0] = dict[position][0];
                Pos[1] = dict[position][1];
            }
            return Pos;
        }

        public decimal[] PositionNext()
        {
            decimal[] CurrentPos = new decimal[2];
            // Wraps around: with maxPosition 6, position 5 goes to 0 and any lower index advances
            // by one.
            if (position < maxPosition - 1)
            {
                position++;
            }
            else
            {
                position = 0;
            }
            CurrentPos[0] = dict[position][0];
            CurrentPos[1] = dict[position][1];
            return CurrentPos;
        }
        public decimal[] PositionPrevious()
        {
            decimal[] CurrentPos = new decimal[2];
            // At index 0 the cursor stays put, and entry 0 is returned again.
            if (position == 0)
            {
            }
            else
            {
                position--;
            }
            CurrentPos[0] = dict[position][0];
            CurrentPos[1] = dict[position][1];
            return CurrentPos;
        }



        public int position = 0;

        /// <summary>
        /// Number of entries written by the last table build.
        /// </summary>
        public int maxPosition = 0;
        public decimal[] Space = new decimal[2] { 1, 1 };
        /// <summary>
        /// Keys are whole-number indices stored as decimal; int arguments convert to them
        /// implicitly.
        /// </summary>
        public System.Collections.Generic.Dictionary<decimal, decimal[]> dict = new Dictionary<decimal, decimal[]>();
    }
}
