/*
 * Shows a modal page with a chart of a milling run's stability map, a table with one row per run
 * and a close button. The constructor sizes the chart from the screen width, hands the run data
 * and axis ranges to a GraphicsView, and fills the table for runs 0 through RunNumber. Drawing
 * happens later, when the view calls Draw: grayscale cells from Run.ShadedLobes, an orange
 * boundary line, a 4×4 grid, one coloured dot per run and the axis labels. Both the table and the
 * dots index MP and CP from 0 to RunNumber inclusive, so each array needs at least RunNumber + 1
 * entries.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

public class LobingDiagramModal : ContentPage
{
    private Button _closeButton;
    private LobingDiagramView diagramView;
    private double DiagramViewHeight = 280;
    private Grid statsGridView;
    private double DisplayWidth;

    public LobingDiagramModal(harmonizer_mobile.PgmlRunClass run, double MinSpeed, double MaxSpeed, double MaxDOC,
        int RunNumber, int MetricUnits, harmonizer_mobile.MillingParams[] MP, harmonizer_mobile.ChatterParams[] CP)
    {
        // Dividing pixel width by density gives device-independent units; for example, 1080 px at
        // density 2.75 is about 392.7, so the chart requests about 352.7 wide and leaves room for
        // the layout's 20-unit margin on each side.
        DisplayWidth = Microsoft.Maui.Devices.DeviceDisplay.Current.MainDisplayInfo.Width /
                       Microsoft.Maui.Devices.DeviceDisplay.Current.MainDisplayInfo.Density;
        // The Y range passed starts at 0, so the depth axis always begins at zero and MaxDOC sets
        // its top.
        diagramView = new LobingDiagramView(run, MinSpeed, MaxSpeed, 0, MaxDOC, RunNumber, MetricUnits, MP, CP)
        {
            HeightRequest = DiagramViewHeight, WidthRequest = DisplayWidth - 40,
            BackgroundColor = Microsoft.Maui.Graphics.Colors.White,
            Margin = new Thickness(0, 20)
        };
        statsGridView = new Grid { Margin = new Thickness(0, 40) };
        statsGridView.Add(new Label { Text = "Speed" }, 0, 0);
        statsGridView.Add(new Label { Text = "DOC" }, 1, 0);
        statsGridView.Add(new Label { Text = "Status" }, 2, 0);
        // Row 0 holds the headers, so run i goes in row i + 1, and the inclusive bound gives
        // RunNumber + 1 data rows.
        for (int i = 0; i <= RunNumber; i++)
        {
            statsGridView.Add(new Label { Text = CP[i].HarmonizerSpeed.ToString() }, 0, i + 1);
            // When MetricUnits is 1 the depth is multiplied by 1000 and shown in mm; otherwise
            // mToInches converts it to inches. For example, a stored 0.0025 becomes "2.500 mm".
            statsGridView.Add(
                new Label
                {
                    Text = (MP[i].DepthOfCut * (MetricUnits == 1 ? 1000.0 : harmonizer_mobile.Units.mToInches)).ToString("F3") +
                           (MetricUnits == 1 ? " mm" : " in")
                }, 1, i + 1);
            // The last row is the current run, so it gets no chatter status; it matches the blue
            // dot in the chart.
            statsGridView.Add(new Label { Text = (i == RunNumber) ? "" : CP[i].ChatterStatusString() }, 2, i + 1);
        }

        _closeButton = new Button { Text = "Close", Margin = new Thickness(0, 40) };
        _closeButton.Clicked += OnCloseButtonClicked;

        // Set the padding to keep it text from touching the top and bottom of the screen
        Padding = new Thickness(0, 20);

        // Create a StackLayout to hold the diagram, the stats grid and the close button
        Content = new StackLayout
        {
            Margin = new Thickness(20),
            Children =
            {
                new Label { Text = "Lobing Diagram", FontSize = 18 },
                diagramView,
                statsGridView,
                _closeButton
            }
        };
    }

    private void OnCloseButtonClicked(object sender, EventArgs e)
    {
        // Removes this page from the modal stack, so the page must have been shown with
        // PushModalAsync.
        Navigation.PopModalAsync();
    }

    private class LobingDiagramView : GraphicsView
    {
        public LobingDiagramView(harmonizer_mobile.PgmlRunClass run, double minX, double maxX, double minY,
            double maxY, int RunNumber, int MetricUnits, harmonizer_mobile.MillingParams[] MP,
            harmonizer_mobile.ChatterParams[] CP)
        {
            // The view only hosts the drawable; all rendering is done in
            // LobingDiagramDrawable.Draw.
            Drawable = new LobingDiagramDrawable(run, minX, maxX, minY, maxY, RunNumber, MetricUnits, MP, CP);
        }
    }

    public class LobingDiagramDrawable : Microsoft.Maui.Graphics.IDrawable
    {
        private harmonizer_mobile.PgmlRunClass Run;
        private harmonizer_mobile.MillingParams[] MP;
        private harmonizer_mobile.ChatterParams[] CP;
        private int RunNumber;
        private double MinX, MaxX, MinY, MaxY;
        int MetricUnits;

        public LobingDiagramDrawable(harmonizer_mobile.PgmlRunClass run, double minX, double maxX, double minY,
            double maxY, int RunNumber, int MetricUnits, harmonizer_mobile.MillingParams[] MP,
            harmonizer_mobile.ChatterParams[] CP)
        {
            Run = run;
            MinX = minX;
            MaxX = maxX;
            MinY = minY;
            MaxY = maxY;
            this.RunNumber = RunNumber;
            this.MP = MP;
            this.CP = CP;
            this.MetricUnits = MetricUnits;
        }

        public void Draw(Microsoft.Maui.Graphics.ICanvas canvas, Microsoft.Maui.Graphics.RectF dirtyRect)
        {
            double gridRowHeight, gridColumnWidth;
            int i;
            int offsetX = 40, offsetY = 20;
            // The plot area leaves 40 units on the left for depth labels and 20 at the bottom for
            // speed labels; a 352×280 canvas gives a 312×260 plot.
            int i_width = (int)dirtyRect.Width - offsetX, i_height = (int)dirtyRect.Height - offsetY;
            int x, y;
            Microsoft.Maui.Graphics.Color[] ColorMap = new Microsoft.Maui.Graphics.Color[256];

            // Create an array of 256 levels on Grayscale.
            for (i = 0; i < 256; i++)
                ColorMap[i] = Microsoft.Maui.Graphics.Color.FromRgb(i, i, i);
            // Without shading data, only the grid, the run dots and the labels are drawn.
            if (Run.ShadedLobes != null)
            {
                int Rows = Run.ShadedLobes.GetLength(0);
                int Columns = Run.ShadedLobes.GetLength(1);
                // The first array dimension runs along speed (x) and the second along depth (y);
                // 100 rows across 312 units makes each cell 3.12 wide.
                double pixelWidth = (double)i_width / Rows;
                double pixelHeight = (double)i_height / Columns;

                for (x = 0; x < Rows; x++)
                    for (y = 0; y < Columns; y++)
                    {
                        // Shading values must lie in 0..1, or the index falls outside the
                        // 256-entry gray map; 0 gives black and 1 gives white.
                        canvas.FillColor = ColorMap[(int)(255.0 * Run.ShadedLobes[x, y])];
                        // Y is flipped so that column 0 sits at the bottom, and each size is
                        // padded by 1 so truncated cells overlap rather than leave gaps.
                        canvas.FillRectangle((int)(offsetX + (x * pixelWidth)),
                            (int)(i_height - ((y + 1) * pixelHeight)), (int)(pixelWidth + 1),
                            (int)(pixelHeight + 1));
                    }
                // Draw the line of optimal depths

                for (x = 0; x < Rows; x++)
                    for (y = 0; y < Columns - 1; y++)
                    {
                        // Marks the cell where, moving up in depth, shading drops from above 0.5
                        // to 0.5 or below. The orange cells are painted over the gray and trace
                        // the boundary.
                        if (Run.ShadedLobes[x, y] > 0.5 && Run.ShadedLobes[x, y + 1] <= 0.5)
                        {
                            canvas.FillColor = Microsoft.Maui.Graphics.Colors.Orange;
                            canvas.FillRectangle((int)(offsetX + (x * pixelWidth)),
                                (int)(i_height - ((y + 1) * pixelHeight)), (int)(pixelWidth + 1),
                                (int)(pixelHeight + 1));
                        }
                    }
            }

            canvas.StrokeColor = Microsoft.Maui.Graphics.Colors.LightGray;

            // Draw Grid
            gridColumnWidth = i_width / 4;
            // Both sizes come from integer division before they become doubles, so a width of 313
            // gives 78, not 78.25.
            gridRowHeight = i_height / 4;
            for (i = 1; i < 4; i++)
            {
                // Three horizontal lines span from the plot's left edge to the full width, and
                // three vertical lines span from the top to the plot bottom, splitting the plot
                // into 4×4 cells.
                canvas.DrawLine(offsetX, (int)(gridRowHeight * i), dirtyRect.Width, (int)(gridRowHeight * i));
                canvas.DrawLine(offsetX + (int)(gridColumnWidth * i), 0.0f, (int)(offsetX + (gridColumnWidth * i)), i_height);
            }

            for (i = 0; i <= RunNumber; i++)
            {
                double speed = 0;
                // The first positive value wins: TunedSpeed, then SpindleSpeed, then the chatter
                // record's HarmonizerSpeed.
                if (MP[i].TunedSpeed > 0)
                {
                    speed = MP[i].TunedSpeed;
                }
                else if (MP[i].SpindleSpeed > 0)
                {
                    speed = MP[i].SpindleSpeed;
                }
                else
                {
                    speed = CP[i].HarmonizerSpeed;
                }

                // Speed maps linearly onto the plot width; with MinX 1000, MaxX 5000 and speed
                // 3000 on a 312-wide plot, xPos is 156.
                int xPos = (int)(i_width * (speed - MinX) / (MaxX - MinX));
                double doc = MP[i].DepthOfCut * (MetricUnits == 1 ? 1000.0 : harmonizer_mobile.Units.mToInches); // Convert to mm if needed
                // Depth is converted to mm or inches before scaling, so MaxY must already be in
                // those display units. Y is inverted so deeper cuts sit higher; with MaxY 2, doc
                // 0.5 and height 260, yPos is 195.
                int yPos = i_height - (int)(i_height * ((doc - MinY) / (MaxY - MinY)));

                // Blue marks the current run, green status 0, red status 1, and any other status
                // is yellow.
                if (i == RunNumber)
                {
                    canvas.FillColor = Microsoft.Maui.Graphics.Colors.Blue; // Current run
                }
                else if (CP[i].ChatterStatus == 0)
                {
                    canvas.FillColor = Microsoft.Maui.Graphics.Colors.Green; // No Chatter
                }
                else if (CP[i].ChatterStatus == 1)
                {
                    canvas.FillColor = Microsoft.Maui.Graphics.Colors.Red; // Chatter
                }
                else
                {
                    canvas.FillColor = Microsoft.Maui.Graphics.Colors.Yellow; // Uncertain
                }

                // Draws a 10-unit circle centred on the point, shifted right by the label margin.
                canvas.FillEllipse(offsetX + xPos - 5, yPos - 5, 10, 10);
            }

            // Draw Axis Labels
            canvas.FontColor = Microsoft.Maui.Graphics.Colors.Black;
            canvas.FontSize = 10.0f;

            // Axes labels
            canvas.DrawString(MinX.ToString() + " RPM", offsetX + 10, i_height, 90, offsetY,
                Microsoft.Maui.Graphics.HorizontalAlignment.Left, Microsoft.Maui.Graphics.VerticalAlignment.Center);
            // MinX is placed at the plot's bottom-left and MaxX is right-aligned at the canvas's
            // right edge, both in the bottom label strip.
            canvas.DrawString(MaxX.ToString(), dirtyRect.Width - 60, i_height, 60, offsetY,
                Microsoft.Maui.Graphics.HorizontalAlignment.Right, Microsoft.Maui.Graphics.VerticalAlignment.Center);
            // The top depth label sits in the left margin with its unit and may overflow its box;
            // MinY goes at the bottom of the same column.
            canvas.DrawString(MaxY.ToString("F2") + (MetricUnits == 1 ? " mm" : " in"), 0, 20, offsetX, 40,
                Microsoft.Maui.Graphics.HorizontalAlignment.Left, Microsoft.Maui.Graphics.VerticalAlignment.Top,
                Microsoft.Maui.Graphics.TextFlow.OverflowBounds);
            canvas.DrawString(MinY.ToString(), 0, i_height, offsetX, offsetY,
                Microsoft.Maui.Graphics.HorizontalAlignment.Left, Microsoft.Maui.Graphics.VerticalAlignment.Top);
        }
    }
}
