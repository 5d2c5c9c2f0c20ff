/*
 * Runs the program twice with the same low, muted mixer state and rings the test bell each time.
 * With raising enabled it lifts the master volume from 10 to 15 and unmutes the session. With
 * raising disabled it only logs the muted state.
 */
using System.IO;
using Xunit;

namespace ObraNor.Tests
{
    public class SoundTests
    {
        const string Low = "master=10\nmaster-muted=yes\nsession=yes\nsession-active=yes\nsession-level=20\nsession-muted=yes\n";

        [Fact]
        public void TestBellChecksAndRaisesTheVolume()
        {
            using (var app = new AppRun("{\"windows_volume_ophogen\":true}", Low).Start())
            {
                app.Cmd("bel");
                // Parentheses are escaped because WaitLog takes a regular expression.
                Assert.True(app.WaitLog(@"Geluid: Windows-volume 15%; programma 50% actief \(hoorbaar\)"), app.Log);
                Assert.Contains("master=15", File.ReadAllText(app.Mixer));
                Assert.Contains("session-muted=no", File.ReadAllText(app.Mixer));
            }
            using (var app = new AppRun("{\"windows_volume_ophogen\":false}", Low).Start())
            {
                app.Cmd("bel");
                Assert.True(app.WaitLog(@"Geluid: Windows-volume 10% GEDEMPT; programma 20% GEDEMPT actief \(NIET hoorbaar\)"), app.Log);
                // Exact equality with Low shows nothing was written back to the mixer file.
                Assert.Equal(Low, File.ReadAllText(app.Mixer));
            }
        }
    }
}
