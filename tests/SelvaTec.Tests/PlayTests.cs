/*
 * Plays sound through the Play module and checks both what the script prints and the samples in
 * the sound buffer. run builds a script that loads a tone, starts the player and then runs the
 * given body inside main. Meanwhile a form timer samples the buffer's peak, but only while the
 * script's phase global is 1. The tests set phase to frame the span they want measured.
 */
using System;
using System.Windows.Forms;
using LanreLio;
using Xunit;

public class PlayTests
{
    /// <summary>
    /// Reads the buffer as 16-bit samples, two bytes at a time, and returns the largest magnitude.
    /// A trailing odd byte is ignored.
    /// </summary>
    static int peak(byte[] buffer)
    {
        int p = 0;
        for (int i = 0; i + 1 < buffer.Length; i += 2)
            p = Math.Max(p, Math.Abs((int)BitConverter.ToInt16(buffer, i)));
        return p;
    }

    /// <summary>
    /// Runs the script and returns the loudest sample in the sound buffer while its global
    /// phase is 1.
    /// </summary>
    static int run(string body, out string output)
    {
        Play.playActive = false; // as in a new process: an earlier run's buffer was stopped
        int loudest = 0;
        Timer t = new Timer { Interval = 20 };
        // The tick only counts while phase is 1, so sound before or after that span does not
        // change the result.
        t.Tick += (s, e) => { if (1.Equals(GUI.getTrackedGlobal("phase"))) loudest = Math.Max(loudest, peak(Play.dsSecondaryBuf.Contents)); };
        t.Start();
        // wait(n) draws n empty frames, which gives the timer and the player time to run. body
        // continues main, so its lines need four spaces of indent.
        Script.run("import GUI\nimport Play\nimport Res\n\nphase = 0\n\ndef wait(n):\n    for i in range(n):\n        GUI.startDrawing()\n        GUI.endDrawing(1)\n\n"
            + "def main():\n    global phase\n    Res.setCurDir(\"" + ResTests.data + "\")\n    Res.loadAudio(\"tone.wav\", \"\", \"tone\")\n"
            + "    Play.initPlay({\"DEFAULT_INSTRUMENTS\": [\"tone\"], \"DEFAULT_NEW_CHANNEL\": 9})\n" + body, out output);
        t.Stop();
        return loudest;
    }

    [Fact]
    public void PlayStringsOnTwoChannelsSoundUntilStopped()
    {
        string output;
        int loudest = run(@"
    Play.setInstrument(1, ""tone"", 0)
    Play.playSingle(""Z00U240:O04SCDEF"", 0)
    Play.playSingle(""Z01U240:O03SCEGC"", 1)
    phase = 1
    print(Play.isChannelPlaying(0), Play.isChannelPlaying(1), Play.isAnyChannelPlaying())
    Play.setTempo(300, 0, 1)
    Play.setVolume(0.8, 0, 0, 1)
    print(Play.getTempo(0), Play.getVolume(1, 0))
    Play.setVolume(25, 2, 3)
    Play.adjustVolume(3, 1, 2)
    print(Play.getVolume(3, 2))
    Play.setVolume(1.0, 0, 4)
    Play.adjustVolume(4, -6, 1)
    Play.adjustVolume(4, 0, 2)
    print(Play.getVolume(4, 2))
    frame = 0
    while Play.isAnyChannelPlaying() and frame < 300:
        wait(1)
        frame += 1
    print(Play.isChannelPlaying(0), Play.isAnyChannelPlaying(), frame < 300)
    Res.addString(""loop"", ""Z02U120:O04QCDEC"")
    Play.playRep(""loop"", 2, 0)
    wait(20)
    print(Play.isChannelPlaying(2))
    Play.playSingle(""Z00U240:YFREQCONST:440:0.05:YFREQADD:880:0.3:0.01:"", 0)
    frame = 0
    while Play.isChannelPlaying(0) and frame < 300:
        wait(1)
        frame += 1
    print(int(Play.getFreq(0) + 0.5))
    Play.stopAll()
    phase = 2
    print(Play.isAnyChannelPlaying())
    wait(100)
", out output);
        // Volume 25 adjusted by 1 reads back as 26. The frequency slide ends at 880, read after
        // rounding with + 0.5.
        Assert.Equal("1 1 1\n300 0.8\n26\n45\n0 0 1\n1\n880\n0\n", output);
        Assert.True(loudest > 1000, "loudest " + loudest);
        // After stopAll and 100 more frames, the buffer holds only silence.
        Assert.Equal(0, peak(Play.dsSecondaryBuf.Contents));
    }

    [Fact]
    public void WavInstrumentSoundsWhilePlaying()
    {
        string output;
        int loudest = run(@"
    phase = 1
    print(Play.playSingle(""tone"", 5), Play.isChannelPlaying(5))
    wait(40)
    print(Play.isChannelPlaying(5))
", out output);
        Assert.Equal("5 1\n0\n", output);
        Assert.True(loudest > 1000, "loudest " + loudest);
        // a percussion note longer than its sample fades out after it
        loudest = run(@"
    Play.setPercussionInstrument(0, ""tone"")
    Play.playSingle(""Z00U60:W0"", 0)
    wait(90)
    phase = 1
    wait(10)
", out output);
        // phase becomes 1 only after 90 frames, so any sound still heard then would make the peak
        // nonzero.
        Assert.Equal(0, loudest);
    }
}
