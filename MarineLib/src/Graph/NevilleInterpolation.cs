using System;
using System.Drawing;
using System.Linq;
using MathNet.Numerics.Interpolation;

namespace MarineLib.Graph
{
	/// <summary>
	/// The polynomial through a set of points, evaluated by Neville's algorithm. Points sharing
	/// an X count as one point at the mean of their Y values; with no points the curve is 0.
	/// </summary>
	public class NevilleInterpolation
	{
		Point[] points;
		NevillePolynomialInterpolation interpolation;

		public Point[] Points
		{
			get { return points; }
			set
			{
				points = value;
				interpolation = null;

				if (points != null && points.Length > 0)
				{
					var merged = points.GroupBy(p => p.X).ToArray();
					interpolation = new NevillePolynomialInterpolation(
						merged.Select(g => (double)g.Key).ToArray(),
						merged.Select(g => g.Average(p => (double)p.Y)).ToArray());
				}
			}
		}

		public float CalculateY(double x)
		{
			if (interpolation == null)
				return 0;

			return (float)interpolation.Interpolate(x);
		}
	}
}
