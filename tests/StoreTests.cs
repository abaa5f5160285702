/*
 * Tests Store's resume rules, its timestamp-based Merge, the My list order and a save and load
 * round trip on disk. Each test uses a fresh Store, and only the last one writes to disk, inside a
 * temporary folder that it deletes afterwards.
 */
using Xunit;
using System.Text;
using System.Text.Json;

namespace Alletia.Tests;

public class StoreTests
{
    [Fact]
    public void ResumeStartsOverInTheFirst30sAndTheLast60s()
    {
        // Saving below 30,000 ms resumes at 0, and so does saving within 60,000 ms of the end. For
        // example, 7,140,000 of 7,200,000 is exactly 60 s before the end and is kept, while one ms
        // later resumes at 0.
        var s = new Store();
        (long pos, long dur, long want)[] cases = [
            (29_999, 7_200_000, 0), (30_000, 7_200_000, 30_000),
            (7_140_000, 7_200_000, 7_140_000), (7_140_001, 7_200_000, 0),
            (5_000_000, 0, 5_000_000), (5_000_000, -1, 5_000_000)];   // no length: only the 30 s rule
        // Every case overwrites the same key, so each check sees only its own save.
        foreach (var (pos, dur, want) in cases)
        {
            s.SavePosition("m:1", "m", "1", pos, dur);
            Assert.Equal(want, s.Resume("m:1"));
        }
        // The last case saved a length of -1.
        Assert.Equal(0, s.Positions["m:1"].Dur);   // a negative length is kept as 0
        // A key that was never saved resumes at 0.
        Assert.Equal(0, s.Resume("m:onbekend"));
    }

    [Fact]
    public void MergeKeepsTheNewerStampAndRaisesNoChange()
    {
        var s = new Store();
        s.SavePosition("m:1", "m", "1", 2_470_000, 7_200_000);
        // The stored stamp is read back so that the merges below can be given older, equal and
        // newer stamps.
        var ts = s.Positions["m:1"].Ts;
        var raised = 0;
        s.Changed += (_, _, _) => raised++;
        // The m:1 entry is one tick older and loses, while the e:9 entry is a new key and is
        // added.
        s.Merge([("m:1", new Position(100_000, 7_200_000, ts - 1, "m", "1")), ("e:9", new Position(50_000, 0, 5, "s", "3"))]);
        Assert.Equal(2_470_000, s.Resume("m:1"));
        Assert.Equal(50_000, s.Resume("e:9"));
        s.Merge([("m:1", new Position(200_000, 7_200_000, ts, "m", "1"))]);       // equal stamp: the local copy stays
        Assert.Equal(2_470_000, s.Resume("m:1"));
        s.Merge([("m:1", new Position(60_000, 7_200_000, ts + 1, "m", "1"))]);
        Assert.Equal(60_000, s.Resume("m:1"));
        // Merge never raised Changed, even when it replaced a value.
        Assert.Equal(0, raised);
    }

    [Fact]
    public void MyListPutsAKeyInFrontOnce()
    {
        var s = new Store();
        // Adding m:1 again leaves a single m:1, first in the list.
        s.SetMyList("m:1", true); s.SetMyList("s:2", true); s.SetMyList("m:1", true);
        Assert.Equal(["m:1", "s:2"], s.MyList);
        // Removing a key that is not in the list changes nothing.
        s.SetMyList("s:2", false); s.SetMyList("m:9", false);
        Assert.Equal(["m:1"], s.MyList);
    }

    [Fact]
    public void SaveThenLoadGivesTheSameStoreWithThePasswordUnreadable()
    {
        var dir = Directory.CreateTempSubdirectory("alletia-store").FullName;
        try
        {
            var path = Path.Combine(dir, "ALLETIA", "alletia.dat");
            var s = new Store { SyncAccount = "acc", Profile = 2, Buffer = 30, HwDec = false };
            s.Playlists.Add(new Playlist("x", "xtream", "http://h:80", "u", "geheim wachtwoord", ""));
            s.SavePosition("m:1", "m", "1", 2_470_000, 7_200_000);
            s.SetMyList("s:2", true); s.SetFav("live:12", true); s.AddHistory("live:12");
            s.Meta["m:1"] = new VodItem("m", "1", "Film", "", "7", "mkv", 5);
            s.Reminders.Add(new Reminder("12", "NPO 1", new DateTime(2026, 1, 2, 20, 0, 0), "Journaal"));
            s.Jobs.Add(new Job("j1", "dl", "Film", "http://h/1.mkv", "f.mkv", DateTime.Today, DateTime.Today, false, "m:1", "m", "1", "", true) { State = "klaar" });
            s.Save(path);
            // Latin1 turns each byte into one character, so the raw file can be searched for the
            // password in clear text.
            Assert.DoesNotContain("geheim", Encoding.Latin1.GetString(File.ReadAllBytes(path)));
            Assert.False(File.Exists(path + ".tmp"));
            // Comparing JSON serialisations checks that the whole store survives the round trip,
            // the password included.
            Assert.Equal(JsonSerializer.Serialize(s), JsonSerializer.Serialize(Store.Load(path)));

            // A path whose folder does not exist loads defaults instead of throwing.
            Assert.Empty(Store.Load(Path.Combine(dir, "nergens", "alletia.dat")).Playlists);   // missing: defaults
        }
        finally { Directory.Delete(dir, true); }
    }
}
