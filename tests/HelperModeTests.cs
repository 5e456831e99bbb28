/*
 * Drives the window program's helper modes through Programs. It checks that --protect and
 * --unprotect round-trip stdin bytes, and that --confirm-close prints 0 or 1 for the keys sent to
 * its dialog.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

public class HelperModeTests {
    [Fact]
    public void ProtectRoundTripsAndUnprotectRefusesPlainBytes() {
        byte[] secret = Encoding.UTF8.GetBytes("пароль 123"), sealedBytes, opened;
        Assert.Equal(0, Programs.Run(Programs.Window, "--protect", secret, out sealedBytes));
        Assert.NotEqual(secret, sealedBytes);
        Assert.Equal(0, Programs.Run(Programs.Window, "--unprotect", sealedBytes, out opened));
        Assert.Equal(secret, opened);
        // Bytes that --protect never sealed must make --unprotect exit with code 1 and print
        // nothing.
        Assert.Equal(1, Programs.Run(Programs.Window, "--unprotect", secret, out opened));
        Assert.Empty(opened);
    }

    [Theory]
    [InlineData("Return", "0")]
    [InlineData("Tab Return", "1")]
    public void ConfirmCloseAnswersYesOrNo(string keys, string expected) {
        using (Process process = Programs.Start(Programs.Window, "--confirm-close")) {
            process.StandardInput.Write("{\"title\":\"T\",\"message\":\"M\",\"detail\":\"D\"}");
            // Closing stdin ends the JSON request, and the dialog is then found by the title T
            // that the request carried.
            process.StandardInput.Close();
            Programs.WaitForWindow("T");
            Programs.Command("xdotool", "key " + keys);
            Assert.Equal(expected, process.StandardOutput.ReadToEnd());
            Assert.True(process.WaitForExit(10000));
            Assert.Equal(0, process.ExitCode);
        }
    }
}
