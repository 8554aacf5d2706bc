/*
 * Runs the PGML regulation strategy (strategy 3) through the phone. StartPgml writes a one-mode
 * modal file, sets speed and depth limits and picks that file in Options, then buys credits. It
 * then types the wizard's entries and waits up to 120 s for the first lobing diagram.
 * RecordTheProposedTest takes the suggested speed and depth, records, and stops at the
 * Accept/Reject prompt. Each test then rejects with a typed chatter frequency, or accepts and
 * saves and reloads the file.
 */
using Xunit;

namespace harmonizer_mobile.Tests;

public class PgmlJobTests : PhoneTestBase
{
    /// <summary>
    /// One X-direction mode: 1300 Hz, 6.6e6 N/m stiffness and damping ratio 0.05, the same mode the
    /// engine tests build in code.
    /// </summary>
    const string Txf = """
        <TxfDataFile><ModalParameters><X-DirectionModes><Mode>
        <Frequency_Hz>1300</Frequency_Hz><Stiffness_Nperm>6600000</Stiffness_Nperm><DampingRatio>0.05</DampingRatio>
        </Mode></X-DirectionModes></ModalParameters></TxfDataFile>
        """;

    /// <summary>PGML settings with a modal file, credits, and the wizard up to the first diagram.</summary>
    void StartPgml()
    {
        string folder = Path.Combine(DataFolder, "Download", "Harmonizer");
        File.WriteAllText(Path.Combine(folder, "spindle.txf"), Txf);
        Settings(() =>
        {
            Phone.Pick("PkRegStrategy", 3);
            Phone.Type("TbMaxSpindleSpeed", "18000");
            Phone.Type("TbMinSpindleSpeed", "5000");
            Phone.Type("TbMaxDoc", "5");
            // Emptying the field opens a file choice. Select(0) takes the first entry, and the
            // wait confirms that it is spindle.txf.
            Phone.Type("TbTxfFile", "");
            Phone.Select(0);
            Assert.True(Phone.WaitFor(() => Phone.Text("TbTxfFile") == "spindle.txf", 5));
        });
        BuyTen();
        // Wav with no tones gives noise only.
        Phone.MicrophoneFile = Wav();
        Phone.Tap("Enter");
        Enter("4");
        // An empty entry taps only ENTER and takes whatever the prompt already shows.
        Enter("");
        Enter("12.7");
        Enter("1");
        Enter("1");
        Enter("20000");
        Enter("6");
        // Up to 120 s, because the diagram is computed from the sampled lobes.
        Assert.True(Phone.WaitFor(() => Phone.TopPage is LobingDiagramModal, 120));
    }

    /// <summary>Closes the diagram, takes the proposed speed and depth, records and pays.</summary>
    void RecordTheProposedTest()
    {
        Phone.Tap("Close");
        Assert.Equal("Suggested Speed(rpm):", Screen(1));
        Phone.Tap("Enter");
        Assert.Equal("Suggested Ap(mm):", Screen(1));
        Phone.Tap("Enter");
        Assert.StartsWith("NEXT CUT at", Screen(2));
        Phone.Tap("Enter");
        Assert.True(WaitForScreen(2, "Press ENTER for Results", 30));
        Phone.Tap("Enter");
        // The result screen must offer accept, reject, or the Resel., Reset and Init keys.
        Assert.Equal("Accept - 1   Reject - 2\nOr press Resel., Reset, Init.", Screen(3));
    }

    [Fact]
    public void RejectedResultIsReplacedByTheTypedOneAndUpdatesTheDiagram()
    {
        StartPgml();
        Phone.Run(() => Assert.NotNull(App.PgmlRuns[0].ShadedLobes));
        RecordTheProposedTest();

        // Rejecting with "2" and typing 1400 records a chatter result at that frequency: Stable
        // becomes 1 and ChatterFrequency becomes [1400].
        Phone.Tap("2");
        Enter("1400");
        // Up to 180 s for the updated diagram.
        Assert.True(Phone.WaitFor(() => Phone.TopPage is LobingDiagramModal, 180));
        Phone.Run(() =>
        {
            Assert.Equal(1, App.Num);
            Assert.Equal(1, App.PgmlRuns[0].Stable);
            Assert.Equal(new[] { 1400.0 }, App.PgmlRuns[0].ChatterFrequency);
            // The next run gets its own shading after the update.
            Assert.NotNull(App.PgmlRuns[1].ShadedLobes);
        });
        Phone.Tap("Close");
        Assert.Equal("Suggested Speed(rpm):", Screen(1));

        Fn("Options");
        // History on the Options page reopens the lobing diagram.
        Phone.Tap("History");
        Assert.True(Phone.WaitFor(() => Phone.TopPage is LobingDiagramModal, 5));
        Phone.Tap("Close");
    }

    [Fact]
    public void AcceptedResultUpdatesTheDiagramAndASavedFileKeepsThePgmlRuns()
    {
        StartPgml();
        RecordTheProposedTest();

        Phone.Tap("1");
        Assert.True(Phone.WaitFor(() => Phone.TopPage is LobingDiagramModal, 180));
        Phone.Tap("Close");
        // Accepting with "1" records a stable result: Stable is 0.
        Phone.Run(() => Assert.Equal((1, 0), (App.Num, App.PgmlRuns[0].Stable)));
        double nextRpm = Phone.Run(() => App.PgmlRuns[1].RPM);

        Phone.Answer("New");
        Phone.Answer("pgml");
        Phone.Answer("OK");
        Fn("Save");
        Assert.True(Phone.WaitFor(() => App.FileSaved == 1, 10));
        Fn("Reset");
        PickToLoad("pgml.hr4");
        Assert.True(Phone.WaitFor(() => App.FileName.EndsWith("pgml.hr4"), 10));
        Phone.Run(() =>
        {
            Assert.Equal(3, App.CP[1].RegulationStrategy);
            Assert.Equal(nextRpm, App.PgmlRuns[1].RPM);
            // Run 1 still holds SampleCount samples after the load, so its samples were written to
            // and read from the file.
            Assert.Equal(App.Pgml.Settings.SampleCount, App.PgmlRuns[1].Samples.Count);
        });
    }
}
