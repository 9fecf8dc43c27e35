using System;
using System.Windows;

using Plugin.SEM.Interfaces;
using Matrix = System.Windows.Media.Matrix;

namespace Plugin.SEM.Autofunctions.Focus
{
    /// <summary>
    /// A simple <see cref="Plane"/> in the 3D space based on 3 points.
    /// </summary>
    /// <remarks>
    /// The term "plane" has to be understood in the context of a tiled area, which can also have only one tile. So normally the plane is a mosaic plane.
    /// </remarks>
    public class Plane
    {
        /// <summary>
        /// Coefficients of the plane a*x + b*y + c*z + d = 0.
        /// </summary>
        readonly double a;
        readonly double b;
        readonly double c;
        readonly double d;
        readonly double planeRDegrees;


        /// <summary>
        /// Initializes a new instance of the <see cref="Plane"/> class.
        /// </summary>
        /// <param name="xy1">The xy1.</param>
        /// <param name="z1">The z1.</param>
        /// <param name="xy2">The xy2.</param>
        /// <param name="z2">The z2.</param>
        /// <param name="xy3">The xy3.</param>
        /// <param name="z3">The z3.</param>
        /// <param name="planeRDegrees">The rotation angle of the plane in degrees</param>
        /// <exception cref="System.ArgumentException">The given points are in line.</exception>
        /// <exception cref="System.ArgumentException">The differences between the points are too small. Reduce magnification or use a different focus strategy.</exception>
        public Plane(Pair<double> xy1,
                     double z1,
                     Pair<double> xy2,
                     double z2,
                     Pair<double> xy3,
                     double z3,
                     double planeRDegrees)
        {

            this.planeRDegrees = planeRDegrees;
            double[] u = new double[] { xy2.X - xy1.X, xy2.Y - xy1.Y, z2 - z1 };
            double[] v = new double[] { xy3.X - xy1.X, xy3.Y - xy1.Y, z3 - z1 };

            // (a, b, c) is the normal u × v. For example, points (0,0,0), (1,0,0) and (0,1,0) give
            // a = 0, b = 0, c = 1 and d = 0, so z is always 0.
            a = u[1] * v[2] - u[2] * v[1];
            b = u[2] * v[0] - u[0] * v[2];
            c = u[0] * v[1] - u[1] * v[0];
            d = -(a * xy1.X + b * xy1.Y + c * z1);

            // A zero normal means the three points are collinear or coincide.
            if (a == 0 && b == 0 && c == 0)
            {
                throw new ArgumentException("The given points are in line.");
            }
            // GetZ divides by c, so a plane parallel to z is rejected. Only exact zero is caught
            // here.
            if (c == 0)
            {
                throw new ArgumentException("The differences between the points are too small. Reduce magnification or use a different focus strategy.");
            }

        }

        /// <summary>
        /// Gets Z value for a given position, rotated related to the mosaic plane.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <param name="rotationDegress">The rotation degress of clockwise scan rotation.</param>
        /// <returns>
        /// The Z angle for the mosaic plane.
        /// </returns>
        public double GetZ(Pair<double> position, double rotationDegress)
        {
            // Rotates the position by the difference between the scan rotation and the plane
            // rotation, around the origin; Matrix.Rotate takes degrees.
            double rZ = rotationDegress - this.planeRDegrees;
            Matrix m = Matrix.Identity;
            m.Rotate(rZ);
            Point posP = new Point(position.X, position.Y);
            posP = m.Transform(posP);
            return GetZ(new Pair<double>(posP.X, posP.Y));
        }

        /// <summary>
        /// Gets Z value for a given position.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <returns>
        /// The Z angle for the mosaic plane.
        /// </returns>
        public double GetZ(Pair<double> position)
        {
            // Solves the plane equation for z. For example, a = 1, b = 0, c = 2 and d = 0 at x = 4
            // gives z = -2.
            return -(a * position.X + b * position.Y + d) / c;
        }
    }
}
