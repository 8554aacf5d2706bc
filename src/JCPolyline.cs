using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using System.Runtime.CompilerServices;

//There is a rendering bug with Polylines seemingly having to do with how they are drawn. This is the updated version of the polyline
#nullable disable

namespace harmonizer_mobile;

/// <summary>
/// Represents a series of connected line segments that can vary in width and direction.
/// </summary>
public class JCPolyline : JCShape
{
	/// <summary>
	/// The bindable property backing the <see cref="Points"/> property.
	/// </summary>
	public static readonly BindableProperty PointsProperty =
		BindableProperty.Create(
			propertyName: nameof(Points),
			returnType: typeof(PointCollection),
			declaringType: typeof(Polyline),
			defaultValue: default(PointCollection),
			defaultBindingMode: BindingMode.OneWay,
			validateValue: null,
			propertyChanged: null,
			propertyChanging: null,
			coerceValue: null,
			defaultValueCreator: b => new PointCollection());

	/// <summary>
	/// The bindable property backing the <see cref="FillRule"/> property.
	/// </summary>
	public static readonly BindableProperty FillRuleProperty =
		BindableProperty.Create(nameof(FillRule), typeof(FillRule), typeof(Polyline), FillRule.EvenOdd);

	/// <summary>
	/// Gets or sets a collection of <see cref="Point"/> structures that define the
	/// <see cref="JCPolyline"/>.
	/// </summary>
	/// <value>The collection of points that describe the
	/// <see cref="JCPolyline"/>. The default value is an empty collection.</value>
	public PointCollection Points
	{
		// The default creator gives each instance its own empty collection, so this is never null
		// unless null is assigned.
		get => (PointCollection)GetValue(PointsProperty);
		set => SetValue(PointsProperty, value);
	}

	/// <summary>
	/// Gets or sets a <see cref="FillRule"/> enumeration value
	/// that determines how the intersecting areas contained in this
	/// <see cref="JCPolyline"/> object are combined.
	/// </summary>
	/// <value>A <see cref="FillRule"/> enumeration value that determines
	/// how the intersecting areas contained in this element are combined. The default
	/// value is <see cref="FillRule.EvenOdd"/>.</value>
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
		// The path is left open: (0,0),(10,0),(10,10) draws two segments, not three. A single
		// point gives only a MoveTo and no segment to stroke.
		if (Points?.Count > 0)
		{
			path.MoveTo((float)Points[0].X, (float)Points[0].Y);
			for (int i = 1; i < Points.Count; i++)
			{
				path.LineTo((float)Points[i].X, (float)Points[i].Y);
			}
		}

		return path;
	}

	public JCPolyline() : base() { }

	public JCPolyline(PointCollection points) : this()
	{
		Points = points;
	}
}
