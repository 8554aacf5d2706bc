/*
 * Base class for shapes whose outline comes from a subclass's GetPath; it supplies the path used
 * for drawing and the size used in layout. When the platform asks for a path through
 * PathForBounds, the view bounds are first stored as fallback sizes, and then the subclass path is
 * returned. MeasureOverride keeps the base measurement when both of its sides are nonzero.
 * Otherwise it sizes the shape from the flattened path bounds, scales them according to Aspect,
 * and adds StrokeThickness.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;
using System;

//This is a hotfix to fix a rendering bug with shapes
#nullable disable

namespace harmonizer_mobile;

/// <summary>
/// Represents the base class for shape objects that are rendered as part of a <see cref="Microsoft.Maui.Controls.Page"/>.
/// </summary>
public abstract class JCShape : Shape, IShape
{
	double _fallbackWidth;
	double _fallbackHeight;

	/// <summary>
	/// Width reads -1 until layout assigns one; until then, the bounds recorded by the last
	/// PathForBounds call stand in.
	/// </summary>
	internal virtual double WidthForPathComputation
	{
		get
		{
			double width = Width;
			return width == -1 ? _fallbackWidth : width;
		}
	}

	internal virtual double HeightForPathComputation
	{
		get
		{
			double height = Height;
			return height == -1 ? _fallbackHeight : height;
		}
	}

	PathF IShape.PathForBounds(Rect viewBounds)
	{
		// These are recorded for WidthForPathComputation and HeightForPathComputation to fall back
		// on.
		_fallbackHeight = viewBounds.Height;
		_fallbackWidth = viewBounds.Width;

		var path = GetPath();
		TransformPathForBounds(path, viewBounds);

		return path;
	}

	internal void TransformPathForBounds(PathF path, Rect viewBounds)
	{
		
	}

	/// <inheritdoc/>
	protected override Size MeasureOverride(double widthConstraint, double heightConstraint)
	{
		var desiredSize = base.MeasureOverride(widthConstraint, heightConstraint);
		if (desiredSize.Width != 0 && desiredSize.Height != 0)
		{
			return desiredSize;
		}

		// Try to be reasonable
		PathF path = GetPath();
		RectF boundsByFlattening = path.GetBoundsByFlattening();
		SizeF size = boundsByFlattening.Size;
		desiredSize.Height = size.Height;
		desiredSize.Width = size.Width;

		// We didn't have a width/height set by the user, so use the path's dimensions for measurement
		var w = widthConstraint - StrokeThickness;
		var h = heightConstraint - StrokeThickness;

		// Example: path bounds of 50x25, constraints of 110x60 and a stroke of 10 give w=100, h=50
		// and both ratios equal to 2. Uniform scales this to 100x50, and the stroke brings it to
		// 110x60. A 0/0 division gives NaN, which becomes 0.
		var widthRatio = w / desiredSize.Width;
		var heightRatio = h / desiredSize.Height;

		widthRatio = double.IsNaN(widthRatio) ? 0 : widthRatio;
		heightRatio = double.IsNaN(heightRatio) ? 0 : heightRatio;

		switch (Aspect)
		{
			case Stretch.None:
				// Adding the path's offset leaves room for the gap between the origin and where
				// the path starts.
				desiredSize.Height += boundsByFlattening.Y;
				desiredSize.Width += boundsByFlattening.X;
				break;
			case Stretch.Fill:
				if (!double.IsInfinity(h))
				{
					desiredSize.Height = h;
				}

				if (!double.IsInfinity(w))
				{
					desiredSize.Width = w;
				}

				break;
			case Stretch.Uniform:
				var minRatio = Math.Min(widthRatio, heightRatio);
				if (!double.IsInfinity(minRatio))
				{
					desiredSize.Height *= minRatio;
					desiredSize.Width *= minRatio;
				}

				break;
			case Stretch.UniformToFill:
				// Infinite ratios, which come from an unbounded constraint or a zero path side,
				// are set to 0 so that the larger finite ratio is used.
				widthRatio = double.IsInfinity(widthRatio) ? 0 : widthRatio;
				heightRatio = double.IsInfinity(heightRatio) ? 0 : heightRatio;

				var maxRatio = Math.Max(widthRatio, heightRatio);
				if (maxRatio != 0)
				{
					desiredSize.Height *= maxRatio;
					desiredSize.Width *= maxRatio;
				}

				break;
		}
		desiredSize.Height += StrokeThickness;
		desiredSize.Width += StrokeThickness;
		DesiredSize = desiredSize;
		return desiredSize;
	}
}
