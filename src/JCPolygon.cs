using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using System.Runtime.CompilerServices;

//There is a rendering bug with Polygons seemingly having to do with how they are drawn. This is the updated version of the Polygons
#nullable disable

namespace harmonizer_mobile;

/// <summary>
/// Represents a polygon that is defined by a collection of <see cref="Point"/> structures.
/// </summary>
/// <remarks>
/// For outline of polygons use this class with a
/// <see cref="Shape.StrokeThickness">StrokeThickness</see> > 0 and
/// <see cref="Shape.Stroke">Stroke</see> set to something that is not
/// <see langword="null"/> or transparent. For fill for polygons use the
/// <see cref="Shape.Fill">Fill</see> and make sure it is not <see langword="null"/> or transparent.
/// </remarks>
public class JCPolygon : JCShape
{
	/// <summary>
	/// The bindable property backing the <see cref="Points"/> property.
	/// </summary>
	public static readonly BindableProperty PointsProperty =
		BindableProperty.Create(
			propertyName: nameof(Points),
			returnType: typeof(PointCollection),
			declaringType: typeof(Polygon),
			defaultValue: default(PointCollection),
			defaultBindingMode: BindingMode.OneWay,
			propertyChanged: null,
			defaultValueCreator: (_) => new PointCollection());

	/// <summary>
	/// The bindable property backing the <see cref="FillRule"/> property.
	/// </summary>
	public static readonly BindableProperty FillRuleProperty =
		BindableProperty.Create(
			propertyName: nameof(FillRule),
			returnType: typeof(FillRule),
			declaringType: typeof(Polygon),
			defaultValue: FillRule.EvenOdd);

	/// <summary>
	/// Gets or sets a collection of <see cref="Point"/> structures that define the polygon.
	/// This is a bindable property.
	/// </summary>
	public PointCollection Points
	{
		// The default creator gives each instance its own empty collection, so this is never null
		// unless null is assigned.
		get => (PointCollection)GetValue(PointsProperty);
		set => SetValue(PointsProperty, value);
	}

	/// <summary>
	/// Gets or sets a <see cref="Microsoft.Maui.Controls.Shapes.FillRule"/> enumeration value
	/// that determines how the intersecting areas contained in this
	/// <see cref="JCPolygon"/> object are combined.
	/// </summary>
	/// <value>A <see cref="Microsoft.Maui.Controls.Shapes.FillRule"/> enumeration value that determines
	/// how the intersecting areas contained in this element are combined. The default
	/// value is <see cref="Microsoft.Maui.Controls.Shapes.FillRule.EvenOdd"/>.</value>
	public FillRule FillRule
	{
		get => (FillRule)GetValue(FillRuleProperty);
		set => SetValue(FillRuleProperty, value);
	}

	/// <inheritdoc/>
	protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
	{
		base.OnPropertyChanged(propertyName);

		// Only assigning a new Points collection or FillRule reaches here; editing points inside
		// the current collection does not. Handler is null until the view is attached.
		if (propertyName == PointsProperty.PropertyName ||
			propertyName == FillRuleProperty.PropertyName)
		{
			Handler?.UpdateValue(nameof(IShapeView.Shape));
		}
	}

	/// <inheritdoc/>
	public override PathF GetPath()
	{
		var path = new PathF();
		// Null or empty Points give an empty path, so nothing is drawn. Close adds the edge from
		// the last point back to the first: (0,0),(10,0),(10,10) draws three sides.
		if (Points?.Count > 0)
		{
			path.MoveTo((float)Points[0].X, (float)Points[0].Y);
			for (int i = 1; i < Points.Count; i++)
			{
				path.LineTo((float)Points[i].X, (float)Points[i].Y);
			}
			path.Close();
		}

		return path;
	}

	public JCPolygon() : base() { }

	public JCPolygon(PointCollection points) : this()
	{
		Points = points;
	}
}
