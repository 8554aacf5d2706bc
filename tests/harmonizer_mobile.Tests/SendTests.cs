/*
 * Drives the app on the phone to create and save a file named send#1, send it to a fresh FTP
 * folder, and compare the upload with the saved file byte for byte. The Guid folder keeps separate
 * runs apart.
 */
using Xunit;

namespace harmonizer_mobile.Tests;

/// <summary>Needs the upload server of stubs/ftp-server.sh (CI starts it).</summary>
public class SendTests : PhoneTestBase
{
    [Fact]
    public void TheSavedCurrentFileArrivesByteForByte()
    {
        string folder = "test-" + Guid.NewGuid().ToString("N");
        Fn("Options");
        Phone.Type("TbFtpFolder", folder);
        Phone.Tap("Close");
        Phone.Answer("New");
        Phone.Answer("send#1");
        Phone.Answer("OK");
        Fn("Save");
        Assert.True(Phone.WaitFor(() => App.FileSaved == 1, 10));

        Phone.Answer("Send the Current File");
        Phone.Answer("OK");
        Fn("Send");
        Assert.True(Phone.WaitFor(() => Phone.Log.Any(l => l.StartsWith("alert: File Sent Successfully: | send#1.hr4")), 20));

        // The '#' in the file name arrives percent-encoded as %23.
        string arrived = Path.Combine("/srv/ftp-uploads/Shared Folders/Harmonizer/Uploads/Android", folder, "send%231.hr4");
        Assert.Equal(File.ReadAllBytes(Phone.Run(() => App.FileName)), File.ReadAllBytes(arrived));
    }
}
