/*
 * Draws the main page's graphs: a window of recorded sound samples, and a spectrum with a stepped
 * threshold line and a round indicator whose colors follow a caller-supplied value. Each draw
 * method builds a PointCollection in GridGraph pixel coordinates and assigns it to PlGraph,
 * PlThresh or PlChatter, reading the current entry Num of SP and CP. The two spectrum methods set
 * a shared vertical scale M from both the spectrum and the thresholds, so the threshold line lines
 * up with the curve. The shift-button methods only change _isShiftButtonOn; only turning it off
 * also calls DrawButtons.
 */
using Plugin.InAppBilling;

namespace harmonizer_mobile;

public partial class MainPage : ContentPage
{
	/// <summary>
	/// Plots 400 points, taking every 10th sample and ending just before index i; for example, i =
	/// 5000 reads samples 1000, 1010 … 4990. The threshold line is reduced to one point with zero
	/// thickness, and the indicator is painted white.
	/// </summary>
	public void DrawSoundScreen(int i)
	{
		PointCollection p = new PointCollection();
		p.Add(new Microsoft.Maui.Graphics.Point(0, 0));

		PlThresh.Points = p;
		PlThresh.StrokeThickness = 0;
		PlThresh.Stroke = Brush.White;

		PlChatter.Stroke = Brush.White;
		PlChatter.Fill = Brush.White;


		// Any exception skips the assignment at the end, so PlGraph keeps its previous points.
		try
		{
			int PointCount = 400;
			double xsc = GridGraph.Width / PointCount;
			double ysc = GridGraph.Height;

			p = new PointCollection();
			int j;
			int jj;
			short valj;

			// M starts at 100, so a quiet window is never scaled up beyond an amplitude of 100.
			// After the loop, it holds the window's largest absolute sample.
			double M = 100;
			for (j = 0; j < PointCount; j++)
			{
				jj = i - (PointCount * 10) + (j * 10);
				if (jj >= 0 && jj < SP[Num].SoundDataA.Length)
				{
					if (Math.Abs(SP[Num].SoundDataA[jj]) > M)
					{
						M = Math.Abs(SP[Num].SoundDataA[jj]);
					}
				}
			}

			for (j = 0; j < PointCount; j++)
			{
				jj = i - (PointCount * 10) + (j * 10);
				// Indices outside the data are clamped here, so the first or last sample is
				// repeated, but the peak search above skipped them.
				if (jj < 0)
				{
					jj = 0;
				}
				if (jj >= SP[Num].SoundDataA.Length)
				{
					jj = SP[Num].SoundDataA.Length - 1;
				}
				valj = SP[Num].SoundDataA[jj];

				// Zero maps to the vertical middle. Dividing by M*1.1 keeps peaks off the edge:
				// with a height of 200, a sample equal to M lands at y ≈ 9.1.
				p.Add(new Microsoft.Maui.Graphics.Point(j * xsc, (ysc / 2) - (((ysc / 2) * valj) / (M * 1.1))));
			}

			// The curve is orange when the window's peak is at most 100 or at least 25000, and
			// blue otherwise.
			if (M <= 100 || M >= 25000)
			{
				PlGraph.Stroke = Brush.Orange;
			}
			else
			{
				PlGraph.Stroke = Brush.Blue;
			}
			PlGraph.StrokeThickness = 2;

			PlGraph.Points = p;
		}
		catch
		{
		}
	}

	/// <summary>
	/// Shows FFT_Chatter bins from ChatterMin to ChatterMax squeezed into 400 columns. The
	/// threshold line and indicator are drawn only when thresholds exist, State is not
	/// PreAnalyzing, and M &gt; 0; otherwise they are cleared.
	/// </summary>
	public void DrawFFTScreen(int ShowIndicator)
	{
		int j, jj;
		int PointCount = 400;

		double xsc = GridGraph.Width / PointCount;
		double ysc = GridGraph.Height;

		PointCollection p = new PointCollection();

		// FFT Data
		double M = 0;

		// Each bin spans SoundFreq / IFFTsize Hz. For example, FFTSize 12 and SoundFreq 44100 give
		// 4096 bins, so ChatterMin 1000 gives i1 = 92 and ChatterMax 5000 gives i2 = 464.
		int IFFTsize = (int)Math.Pow(2, CP[Num].FFTSize);
		int i1 = (int)(CP[Num].ChatterMin * ((double)IFFTsize / SP[Num].SoundFreq));
		int i2 = (int)(CP[Num].ChatterMax * ((double)IFFTsize / SP[Num].SoundFreq));

		// Safety checks for indices
		if (i1 < 0) i1 = 0;
		if (i2 > IFFTsize * 0.5 - 1) i2 = (int)(IFFTsize * 0.5 - 1);

		// Array initialization check
		if (FFT_Chatter != null && FFT_Chatter.Length == IFFTsize / 2 && i2 - i1 > 1)
		{
			double[] vals = new double[PointCount];

			M = 0;
			for (j = i1; j < i2; j++)
			{
				// Bin 278 in the range 92..464 lands in column 400*186/372 = 200. When several
				// bins share a column, their maximum is kept; when there are fewer bins than
				// columns, some columns stay 0.
				jj = (int)(PointCount * (double)(j - i1) / (i2 - i1));

				// Safety check for jj
				if (jj < 0) jj = 0;
				if (jj >= vals.Length) jj = vals.Length - 1;

				if (FFT_Chatter[j] > vals[jj])
				{
					vals[jj] = FFT_Chatter[j];
				}

				if (FFT_Chatter[j] > M)
				{
					M = FFT_Chatter[j];
				}
			}

			// Also check max of threshold values
			for (j = 0; j < CP[Num].ThresholdValues.Length; j++)
			{
				if (CP[Num].ThresholdValues[j] > M)
				{
					M = CP[Num].ThresholdValues[j];
				}
			}

			for (j = 0; j < PointCount; j++)
			{
				// Zero is drawn at the bottom and M at the top.
				p.Add(new Microsoft.Maui.Graphics.Point(j * xsc, ysc - ysc * vals[j] / M));
			}
		}

		// Spektrum anzeigen
		PlGraph.Stroke = Brush.Blue;
		PlGraph.StrokeThickness = 2;

		PlGraph.Points = p;

		// Threshold anzeigen
		if (CP[Num].ThresholdValues != null && CP[Num].ThresholdValues.Length > 0 && State != MainPage.States.PreAnalyzing && M > 0)
		{
			// xsc becomes pixels per Hz across ChatterMin..ChatterMax, so the 0 Hz start x1 is
			// negative whenever ChatterMin > 0, and that start point is skipped.
			xsc = GridGraph.Width / (CP[Num].ChatterMax - CP[Num].ChatterMin);
			p = new PointCollection();

			double x1 = (0 - CP[Num].ChatterMin) * xsc;
			double y1 = ysc - (ysc * CP[Num].ThresholdValues[0] / M);

			// --- Only one point required (Line to end) ---
			if (CP[Num].ThresholdValues.Length == 1)
			{
				p.Add(new Microsoft.Maui.Graphics.Point(0, y1));
				p.Add(new Microsoft.Maui.Graphics.Point(GridGraph.Width, y1));
			}
			else
			{
				// startline
				if (x1 >= 0)
				{
					p.Add(new Microsoft.Maui.Graphics.Point(x1, y1));
				}

				for (j = 0; j < CP[Num].ThresholdValues.Length - 1; j++)
				{
					// Step boundaries fall at equal fractions of ChatterMax, shifted by
					// ChatterMin. For example, with 4 values, ChatterMax 5000 and ChatterMin 1000,
					// the first boundary is 250 Hz into the shown range. Each step adds a
					// horizontal point at the old level, then a vertical one; the line ends at the
					// last boundary.
					double x2 = (((j + 1.0) / CP[Num].ThresholdValues.Length) * CP[Num].ChatterMax - CP[Num].ChatterMin) * xsc;
					double y2 = ysc - (ysc * CP[Num].ThresholdValues[j + 1] / M);

					// M already covers every threshold value, so y2 is not negative unless a
					// threshold is negative. The lower clamp lifts zero-level values one pixel
					// above the bottom.
					if (y2 < 0) y2 = 0;
					if (y2 >= GridGraph.Height) y2 = GridGraph.Height - 1;

					if (x2 >= 0)
					{
						p.Add(new Microsoft.Maui.Graphics.Point(x2, y1));
						p.Add(new Microsoft.Maui.Graphics.Point(x2, y2));
					}

					x1 = x2;
					y1 = y2;
				}
			}

			PlThresh.StrokeThickness = 2;
			PlThresh.Stroke = Brush.Red;

			PlThresh.Points = p;

			// Chatter
			p = new PointCollection();
			for (j = 0; j < 25; j++)
			{
				// Builds a 25-point circle of radius 20, centered 25 pixels in from PlThresh's
				// right edge and top.
				p.Add(new Microsoft.Maui.Graphics.Point((PlThresh.Width - 25 + (20 * Math.Cos((j / 25.0) * Math.PI * 2))),
													   25 + (20 * Math.Sin((j / 25.0) * Math.PI * 2))));
			}

			PlChatter.Points = p;

			// 2 gives red, 1 gives lime, and any other value gives white.
			if (ShowIndicator == 2)
			{
				PlChatter.Fill = Brush.Red;
				PlChatter.Stroke = Brush.Black;
			}
			else if (ShowIndicator == 1)
			{
				PlChatter.Fill = Brush.Lime;
				PlChatter.Stroke = Brush.Black;
			}
			else
			{
				PlChatter.Fill = Brush.White;
				PlChatter.Stroke = Brush.White;
			}
		}
		else
		{
			PlChatter.Fill = Brush.White;
			PlChatter.Stroke = Brush.White;
			PlThresh.Points = new PointCollection();
		}
	}

	/// <summary>
	/// Like DrawFFTScreen, but reads FFT_Raw, which must hold all IFFTsize entries, and plots from
	/// bin 0 up to ChatterMax. It draws thresholds without checking State.
	/// </summary>
	public void DrawFFTScreen2(int ShowIndicator)
	{
		int j, jj;
		int PointCount = 400;

		double xsc = GridGraph.Width / PointCount;
		double ysc = GridGraph.Height;

		PointCollection p = new PointCollection();

		// FFT Data
		double M = 0;

		int IFFTsize = (int)Math.Pow(2, CP[Num].FFTSize);
		int i1 = (int)(CP[Num].ChatterMin * ((double)IFFTsize / SP[Num].SoundFreq));
		int i2 = (int)(CP[Num].ChatterMax * ((double)IFFTsize / SP[Num].SoundFreq));

		i1 = 0;

		// Safety checks for indices
		if (i1 < 0) i1 = 0;
		if (i2 > IFFTsize * 0.5 - 1) i2 = (int)(IFFTsize * 0.5 - 1);

		// Array initialization check
		if (FFT_Raw != null && FFT_Raw.Length == IFFTsize && i2 - i1 > 1)
		{
			double[] vals = new double[PointCount];

			M = 0;
			for (j = i1; j < i2; j++)
			{
				// Because j < i2, jj stays below 400, so no clamp is needed.
				jj = (int)(PointCount * (double)(j - i1) / (i2 - i1));

				if (FFT_Raw[j] > vals[jj])
				{
					vals[jj] = FFT_Raw[j];
				}

				if (FFT_Raw[j] > M)
				{
					M = FFT_Raw[j];
				}
			}

			// Also check max of threshold values
			for (j = 0; j < CP[Num].ThresholdValues.Length; j++)
			{
				if (CP[Num].ThresholdValues[j] > M)
				{
					M = CP[Num].ThresholdValues[j];
				}
			}

			for (j = 0; j < PointCount; j++)
			{
				p.Add(new Microsoft.Maui.Graphics.Point(j * xsc, ysc - ysc * vals[j] / M));
			}
		}

		// Spektrum anzeigen
		PlGraph.Stroke = Brush.Blue;
		PlGraph.StrokeThickness = 2;

		PlGraph.Points = p;

		// Threshold anzeigen
		if (CP[Num].ThresholdValues != null && CP[Num].ThresholdValues.Length > 0 && M > 0)
		{
			// The x axis here spans 0..ChatterMax, so boundary j+1 of n lands at (j+1)/n of the
			// width; with a width of 400 and 4 values, that gives 100, 200 and 300.
			xsc = GridGraph.Width / CP[Num].ChatterMax;
			double x0 = 0;

			double x1 = x0;
			double y1 = ysc - (ysc * CP[Num].ThresholdValues[0] / M);
			p = new PointCollection();

			if (x1 < 0) x1 = 0;

			p.Add(new Microsoft.Maui.Graphics.Point(x1, y1));

			if (CP[Num].ThresholdValues.Length == 1) // Falls nur 1 Wert, Linie "bis Schluss" zeichnen
			{
				p.Add(new Microsoft.Maui.Graphics.Point(GridGraph.Width, y1));
			}
			else // Falls mehrere Werte vorhanden, dann Zeichnung wie gehabt
			{
				for (j = 0; j < CP[Num].ThresholdValues.Length - 1; j++)
				{
					//Interpolation zwischen den einzelnen Chattergrenzen
					double x2 = x0 + (double)((j + 1) * CP[Num].ChatterMax) / CP[Num].ThresholdValues.Length * xsc;

					double y2 = ysc - (ysc * CP[Num].ThresholdValues[j + 1] / M);

					if (x2 < 0) x2 = 0;
					if (y2 >= GridGraph.Height) y2 = GridGraph.Height - 1;

					p.Add(new Microsoft.Maui.Graphics.Point(x2, y1));
					p.Add(new Microsoft.Maui.Graphics.Point(x2, y2));

					x1 = x2;
					y1 = y2;
				}


			}


			PlThresh.StrokeThickness = 2;
			PlThresh.Stroke = Brush.Red;

			PlThresh.Points = p;

			// Chatter
			p = new PointCollection();
			for (j = 0; j < 25; j++)
			{
				p.Add(new Microsoft.Maui.Graphics.Point((PlThresh.Width - 25 + (20 * Math.Cos((j / 25.0) * Math.PI * 2))),
													   25 + (20 * Math.Sin((j / 25.0) * Math.PI * 2))));
			}

			PlChatter.Points = p;

			if (ShowIndicator == 2)
			{
				PlChatter.Fill = Brush.Red;
				PlChatter.Stroke = Brush.Black;
			}
			else if (ShowIndicator == 1)
			{
				PlChatter.Fill = Brush.Lime;
				PlChatter.Stroke = Brush.Black;
			}
			else
			{
				PlChatter.Fill = Brush.White;
				PlChatter.Stroke = Brush.White;
			}
		}
		else
		{
			PlChatter.Fill = Brush.White;
			PlChatter.Stroke = Brush.White;
			PlThresh.Points = new PointCollection();
		}
	}

	private void ToggleShiftButton()
	{
		_isShiftButtonOn = !_isShiftButtonOn;
	}

	private void TurnShiftButtonOn()
	{
		_isShiftButtonOn = true;
	}

	private void TurnShiftButtonOff()
	{
		// Unlike the toggle and on methods, this also redraws the buttons.
		_isShiftButtonOn = false;
		DrawButtons();
	}
}
