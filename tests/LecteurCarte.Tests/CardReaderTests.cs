/*
 * Drives CardReader through the winscard library placed beside the tests. The LECTEURCARTE_CARTE
 * environment variable names the card file the reader serves, and clearing it leaves the reader
 * without a card. One test checks a full download against the parsed file; the other checks the
 * message for an empty reader.
 */
using TachoCore;

namespace LecteurCarte.Tests;

/// <summary>CardReader against the stand-in reader of stubs/winscard (libwinscard.so beside the tests).</summary>
public class CardReaderTests
{
    /// <summary>
    /// Climbs from the test output folder to the first ancestor containing a stubs folder, and
    /// returns the sample card file inside it.
    /// </summary>
    static string Sample()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs", "carte-exemple.ddd");
    }

    [Fact]
    public void DownloadReadsTheSampleCard()
    {
        // The variable is process-wide, so each test sets it before creating the CardReader.
        Environment.SetEnvironmentVariable("LECTEURCARTE_CARTE", Sample());
        byte[] raw;
        using (var cr = new CardReader())
        {
            var reader = Assert.Single(cr.ListReaders());
            cr.Connect(reader);
            raw = cr.Download();
        }
        var d = DddParser.Parse(raw);
        var expected = DddParser.ParseFile(Sample());
        // The downloaded bytes must parse to the same identity, day count and per-day change
        // counts as the file itself.
        Assert.Equal((expected.FullName, expected.CardNumber, expected.Days.Count), (d.FullName, d.CardNumber, d.Days.Count));
        Assert.Equal(expected.Days.Select(x => x.Changes.Count), d.Days.Select(x => x.Changes.Count));
        Assert.Equal("AB-123-CD", Assert.Single(d.Vehicles).Registration);
        Assert.Equal(11, d.Blocks.Count(b => b.Type == 1));
        // The download must also equal the file byte for byte.
        Assert.Equal(File.ReadAllBytes(Sample()), raw);
    }

    [Fact]
    public void NoCardInTheReader()
    {
        Environment.SetEnvironmentVariable("LECTEURCARTE_CARTE", null);
        using var cr = new CardReader();
        // With no card, Connect on the first listed reader throws IOException whose message is
        // CardReader.Err for that status code, a text starting "Aucune carte".
        var e = Assert.Throws<IOException>(() => cr.Connect(cr.ListReaders()[0]));
        Assert.Equal(CardReader.Err(unchecked((int)0x8010000C)), e.Message);
        Assert.StartsWith("Aucune carte", e.Message);
    }
}
