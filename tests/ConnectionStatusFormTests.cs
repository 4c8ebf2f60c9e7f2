/*
 * Checks the status form for both results: the serial number and name joined by " - " in a
 * read-only box, the status text and its colour, an icon drawn in that colour, and a logo. It also
 * checks that the disconnect button and a plain close both raise DisconnectRequested.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace WelmeRel.Tests;

public class ConnectionStatusFormTests
{
    [Fact]
    public void ShowsTheSignerAndTheStatus()
    {
        AssertShows(true, "BAŞARILI", Color.Green);
        AssertShows(false, "BAŞARISIZ", Color.Red);
    }

    private static void AssertShows(bool isSuccess, string status, Color color)
    {
        using var form = new ConnectionStatusForm("12345678901", "Ayşe Yılmaz", isSuccess);

        var owner = (TextBox)form.Controls["txtOwner"];
        Assert.Equal("12345678901 - Ayşe Yılmaz", owner.Text);
        Assert.True(owner.ReadOnly);
        Assert.Equal(status, form.Controls["lblConnectionStatus"].Text);
        Assert.Equal(color, form.Controls["lblConnectionStatus"].ForeColor);
        var icon = (Bitmap)((PictureBox)form.Controls["picStatus"]).Image;
        // The image pixel at (4,16) must have the status colour, so the icon is checked as drawn
        // in that colour and not only as set.
        Assert.Equal(color.ToArgb(), icon.GetPixel(4, 16).ToArgb());
        Assert.NotNull(((PictureBox)form.Controls["pictureBoxLogo"]).Image);
    }

    [Fact]
    public void DisconnectButtonAndClosingRaiseDisconnectRequested()
    {
        var clicked = new ConnectionStatusForm("12345678901", "Ayşe Yılmaz", true);
        var raised = 0;
        clicked.DisconnectRequested += (_, _) => raised++;
        clicked.Show();
        ((Button)clicked.Controls["btnDisconnect"]).PerformClick();
        // At least one raise is required here, unlike the exact count for a plain close below, and
        // the click must leave the form at OK and disposed.
        Assert.True(raised > 0);
        Assert.Equal(DialogResult.OK, clicked.DialogResult);
        Assert.True(clicked.IsDisposed);

        var closed = new ConnectionStatusForm("12345678901", "Ayşe Yılmaz", true);
        raised = 0;
        closed.DisconnectRequested += (_, _) => raised++;
        closed.Show();
        // Closing without the button must raise the event exactly once.
        closed.Close();
        Assert.Equal(1, raised);
    }
}
