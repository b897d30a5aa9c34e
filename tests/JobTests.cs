/*
 * Runs a Unity scene as xUnit facts: each test starts the scene online or offline through Host,
 * presses buttons by name, advances simulated time with Player.Wait, and then checks the UI text,
 * the globe's markers, lines and view point, or the camera. The expected places come from
 * database.json under Host.data, which holds six lists keyed "sorted0" to "sorted5". A test first
 * works out which of those lists the show is using, then compares that list with the markers on
 * the globe. Parallel runs are turned off because the tests share the static Host, the Console
 * error writer and the thread culture.
 */
using System.Globalization;
using System.Text.Json;
using Firebase;
using UnityEngine;
using UnityEngine.UI;
using WPM;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The jobs, run through the scene that the start builds.</summary>
public class JobTests
{
    /// <summary>
    /// Reads the object under key in folder/database.json and returns one tuple per property, in
    /// file order, taking the JSON field "long" as lon; a missing field makes GetProperty throw.
    /// </summary>
    static List<(string name, float lat, float lon)> List(string folder, string key) =>
        JsonDocument.Parse(File.ReadAllText(Path.Join(folder, "database.json"))).RootElement.GetProperty(key).EnumerateObject()
            .Select(e => (e.Value.GetProperty("name").GetString(), e.Value.GetProperty("lat").GetSingle(), e.Value.GetProperty("long").GetSingle())).ToList();

    /// <summary>
    /// Converts a place with altitude 0, the same conversion the assertions compare marker
    /// localPositions against.
    /// </summary>
    static Vector3 Point((string name, float lat, float lon) e) => Conversion.GetSpherePointFromLatLon(e.lat, e.lon, 0);

    /// <summary>The list whose first place has that marker.</summary>
    static List<(string name, float lat, float lon)> ListMarkedFirst(Vector3 marker) =>
        Enumerable.Range(0, 6).Select(n => List(Host.data, "sorted" + n)).Single(l => Point(l[0]) == marker);

    /// <summary>Where the markers are after that button is pressed one second into a show and five seconds pass.</summary>
    static List<Vector3> MarkersAfterPressInShow(string button)
    {
        // The scene is started again here, and the markers are read only after this start and the
        // button press.
        Host.Start(online: true);
        Host.Press("StartWithoutIntro");
        // One second in is before the show's first advance, so the button lands while the first
        // entry is in view.
        Player.Wait(1);
        Host.Press(button);
        Player.Wait(5);
        return Host.globe.markers.Select(m => m.transform.localPosition).ToList();
    }

    /// <summary>The names that come into view, in turn, over that many seconds.</summary>
    static List<string> Shown(float seconds)
    {
        var shown = new List<string>();
        // Samples the name once per frame; a null name is skipped and repeats of the last name are
        // dropped, so a sequence A, A, null, B gives [A, B], but A, B, A gives three names.
        for (float t = 0; t < seconds; t += Player.frameTime)
        {
            Player.Wait(Player.frameTime);
            if (Host.ui.imageNameText.text is string text && text != shown.LastOrDefault())
                shown.Add(text);
        }
        return shown;
    }

    static string Text => Host.ui.imageNameText.text;

    [Fact]
    public void OpeningCameraMoveReachesItsEndIn25Seconds()
    {
        Host.Start(online: true);
        // Halfway through, z must lie strictly between -999 and -651, which shows the camera is
        // still moving and has not jumped to its end.
        Player.Wait(12.5f);
        Assert.InRange(Camera.main.transform.position.z, -1000 + 1, -650 - 1);
        // 12.5 + 13 = 25.5 seconds in total, just past the 25-second move, so the position must be
        // exactly at the end point.
        Player.Wait(13);
        Assert.Equal(new Vector3(1, 1, -650), Camera.main.transform.position);
    }

    [Fact]
    public void SlideshowShowsEachEntryInTurnWithItsMarkerLineAndFlight()
    {
        Host.Start(online: true);
        Host.Press("StartWithoutIntro");
        var shown = Shown(20);
        // Picks the sorted list whose first names match what was shown, comparing only the part
        // before "*&*"; First throws if no list matches.
        var list = Enumerable.Range(0, 6).Select(n => List(Host.data, "sorted" + n))
            .First(l => l.Take(shown.Count).Select(e => e.name.Split("*&*")[0]).SequenceEqual(shown));
        // Three names appear in 20 seconds at the default speed.
        Assert.Equal(3, shown.Count);
        // The photo after the one in view is already fetched, with its marker, line and flight.
        var places = list.Take(4).Select(e => Conversion.GetSpherePointFromLatLon(e.lat, e.lon, 0)).ToList();
        // Three entries have been shown and one more is prefetched, giving four markers in list
        // order.
        Assert.Equal(places, Host.globe.markers.Select(m => m.transform.localPosition));
        var latLons = list.Take(4).Select(e => new Vector2(e.lat, e.lon)).ToList();
        // Zip pairs each place with the next one, so 4 places give 3 lines: (0,1), (1,2) and
        // (2,3).
        Assert.Equal(latLons.Zip(latLons.Skip(1)), Host.globe.lines.Select(l => (l.start, l.end)));
        // The view is already on the fourth, prefetched entry.
        Assert.Equal(new Vector2(list[3].lat, list[3].lon), Host.globe.lookingAt);
    }

    [Fact]
    public void SlideshowOfflineOnlySaysNoInternet()
    {
        // The error output goes into a writer so the offline message can be found in it.
        var log = new StringWriter();
        Console.SetError(log);
        Host.Start(online: false);
        Host.Press("StartWithoutIntro");
        Player.Wait(10);
        Assert.Contains("no internet!", log.ToString());
        // A null name means no image name was ever set.
        Assert.Null(Text);
        Assert.Empty(Host.globe.markers);
    }

    [Fact]
    public void NextAndPreviousMoveTheFocusOneSlide()
    {
        Host.Start(online: true);
        Host.Press("StartWithoutIntro");
        // After 11 seconds at least two names have been shown, so shown[1] exists.
        var shown = Shown(11);
        Host.Press("PlayPause");
        Host.Press("Previoius");
        Assert.Equal(shown[0], Text);
        Player.Wait(1);
        // Pressing Previous on the first entry keeps the first entry; it does not wrap around.
        Host.Press("Previoius");
        Assert.Equal(shown[0], Text);
        Host.Press("Next");
        Assert.Equal(shown[1], Text);

        // The next button before the first advance fetches the first entry again, and the show goes
        // on to the place of the entry after it.
        var markers = MarkersAfterPressInShow("NextButton");
        var list = ListMarkedFirst(markers[0]);
        // The first entry is marked twice, once by the show and once by the repeated fetch, and
        // then comes the second entry.
        Assert.Equal(new[] { Point(list[0]), Point(list[0]), Point(list[1]) }, markers.Take(3));
    }

    [Fact]
    public void SpeedSetsTheSecondsBeforeTheNextAdvance()
    {
        Host.Start(online: true);
        // Sets 2 seconds per image before the show starts.
        Host.Press("Speed", 2);
        Assert.Equal("2 Sec Per Image", Host.ui.speedText.text);
        Host.Press("StartWithoutIntro");
        // With 5 seconds at 2 seconds per image, exactly two names appear.
        Assert.Equal(2, Shown(5).Count);
    }

    [Fact]
    public void PlayPauseHoldsAndResumesTheShow()
    {
        Host.Start(online: true);
        Host.Press("StartWithoutIntro");
        Player.Wait(6);
        var held = Text;
        Host.Press("PlayPause");
        // While paused, the button shows the "play" sprite.
        Assert.Equal("play", Host.ui.playPauseButtonImage.sprite.name);
        Player.Wait(15);
        Assert.Equal(held, Text);
        Host.Press("PlayPause");
        Assert.Equal("pause", Host.ui.playPauseButtonImage.sprite.name);
        Player.Wait(1);
        // One second after resuming, the next image is already in view.
        Assert.NotEqual(held, Text);
    }

    [Fact]
    public void ShowEndsOnTheLastEntryOfAShortList()
    {
        // Builds a data folder whose six sorted lists all hold the same first three entries of
        // sorted0, with their photos copied, so the show uses those three whichever list it picks.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var entries = List(Host.data, "sorted0").Take(3).ToList();
        var list = string.Join(",", entries.Select((e, i) => $"\"p{i}\":{{\"lat\":{e.lat},\"long\":{e.lon},\"name\":\"{e.name}\"}}"));
        File.WriteAllText(Path.Join(folder, "database.json"), "{" + string.Join(",", Enumerable.Range(0, 6).Select(n => $"\"sorted{n}\":{{{list}}}")) + "}");
        Directory.CreateDirectory(Path.Join(folder, "storage"));
        foreach (var e in entries)
            File.Copy(Path.Join(Host.data, "storage", e.name + ".jpg"), Path.Join(folder, "storage", e.name + ".jpg"));
        Host.Start(online: true);
        // The data folder is switched after Host.Start and before the show starts, so the show
        // reads from the new folder.
        FirebaseApp.dataFolder = folder;
        Host.Press("StartWithoutIntro");
        // 30 seconds is enough to reach the last entry; Next then tries to go past it.
        Player.Wait(30);
        Host.Press("Next");
        Player.Wait(10);
        Assert.Equal(entries[2].name.Split("*&*")[0], Text);
        // Three entries give three markers and two connecting lines, with no extra ones added at
        // the end.
        Assert.Equal(3, Host.globe.markers.Count);
        Assert.Equal(2, Host.globe.lines.Count);
    }

    [Fact]
    public void IntroFliesOut48PhotosToDistinctCellsAndHidesThemAfterTheMove()
    {
        Host.Start(online: true);
        Host.Press("StartWithIntro");
        Player.Wait(44);
        var images = GameObject.FindGameObjectsWithTag("img").Select(o => o.GetComponent<OrbitImage>()).ToList();
        // The 48 photos each have their own end cell, and none uses (0, 0, 210).
        Assert.Equal(48, images.Select(i => i.endPos).Distinct().Count());
        Assert.DoesNotContain(new Vector3(0, 0, 210), images.Select(i => i.endPos));
        // At 44 seconds every photo has finished flying out to its end cell.
        Assert.All(images, i => Assert.Equal(i.endPos, i.transform.localPosition));
        Player.Wait(1.5f);
        // 1.5 seconds later one marker is placed, and all 48 photos are still present.
        Assert.Single(Host.globe.markers);
        Assert.Equal(48, GameObject.FindGameObjectsWithTag("img").Length);
        Player.Wait(7);
        // Seven seconds after that, every photo is gone.
        Assert.Empty(GameObject.FindGameObjectsWithTag("img"));
    }

    [Fact]
    public void OfflineIntroShowsTheTestSpritesInTurn()
    {
        Host.Start(online: false);
        Host.Press("StartWithIntro");
        // Offline, the intro shows the three test sprites in order within 65 seconds.
        Assert.Equal(new[] { "Test 1", "Test 2", "Test 3" }, Shown(65));
        Host.Press("NextButton");
        // Next on the last sprite keeps it in view.
        Assert.Equal("Test 3", Text);
    }

    [Fact]
    public void BrowseMarksEveryPlaceOfTheListAndFliesToTheFirst()
    {
        Host.Start(online: true);
        Host.Press("Browse");
        Player.Wait(1);
        var lines = File.ReadAllLines(Path.Join(Host.data, "RandomResources/ROAS_PATH.txt"));
        // Each line holds two numbers split on "|!|"; the second is used as latitude and the first
        // as longitude.
        var places = lines.Select(l => l.Split("|!|").Select(float.Parse).ToArray()).Select(p => new Vector2(p[1], p[0])).ToList();
        Assert.Equal($"BROWSING {lines.Length} LOCATIONS", Text);
        var points = places.Select(p => Conversion.GetSpherePointFromLatLon(p.x, p.y, 0)).ToList();
        Assert.Equal(points, Host.globe.markers.Select(m => m.transform.localPosition));
        Assert.Equal(places[0], Host.globe.lookingAt);
        // The downloaded list is saved unchanged to photos.txt.
        Assert.Equal(lines, File.ReadAllLines(Path.Join(Application.persistentDataPath, "photos.txt")));

        // With a comma for the decimal point, browsing while a slideshow runs marks the list's
        // places, and the slideshow goes on to its own.
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        (comma.NumberFormat.NumberDecimalSeparator, comma.NumberFormat.NumberGroupSeparator) = (",", ".");
        // Both the current and the default thread culture are set, so the parsing done by the
        // scene also sees the comma.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = comma;
        try
        {
            var markers = MarkersAfterPressInShow("Browse");
            // markers[0] is the show's first entry, followed by every browse point, and then the
            // show's next entry.
            Assert.Equal(points, markers.Skip(1).Take(places.Count));
            Assert.Equal(Point(ListMarkedFirst(markers[0])[1]), markers[places.Count + 1]);
        }
        finally
        {
            // The cultures are restored even if an assertion fails, so the tests that run after
            // this one parse numbers with a dot.
            CultureInfo.DefaultThreadCurrentCulture = null;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        }
    }

    [Fact]
    public void BrowseWithoutAListLogsTheErrorAndMarksNothing()
    {
        var log = new StringWriter();
        Console.SetError(log);
        Host.Start(online: true);
        // Points the locations download at a file URI that does not exist.
        Host.ui.locationsUrl = new Uri(Path.Join(Host.data, "missing.txt")).AbsoluteUri;
        Host.Press("Browse");
        Player.Wait(1);
        Assert.Contains("missing.txt", log.ToString());
        // The loading text stays, because the list never arrived.
        Assert.Equal("LOADING IMAGE LOCATION DATA...", Text);
        Assert.Empty(Host.globe.markers);
    }

    [Fact]
    public void MenuOpensAndCloses()
    {
        Host.Start(online: true);
        Host.Press("MenuButton");
        Player.Wait(1);
        // The open menu has a size of 100 by 190; the closed menu has size zero.
        Assert.Equal(new Vector2(100, 190), Host.ui.menu.sizeDelta);
        Host.Press("MenuButton");
        Player.Wait(1);
        Assert.Equal(Vector2.zero, Host.ui.menu.sizeDelta);
    }

    [Fact]
    public void OldCarouselFadesOutTheOutgoingImageAndWrapsBack()
    {
        Host.Start(online: false);
        Host.Press("StartWithIntro");
        Player.Wait(1);
        // Child 1 is taken before the press, while it still holds the image that will go out.
        var outgoing = Host.ui.transform.GetChild(1).GetComponent<Image>();
        Host.Press("OldNext");
        Assert.Equal("Test 2", Text);
        Player.Wait(1.1f);
        // After 1.1 seconds, the outgoing image's fade is complete.
        Assert.Equal(0, outgoing.color.a);
        Host.Press("OldPrevious");
        Assert.Equal("Test 1", Text);
        Player.Wait(1.1f);
        Host.Press("OldPrevious");
        // Previous from the first sprite wraps back to the last one.
        Assert.Equal("Test 3", Text);
    }

    [Fact]
    public void ResetGoesBackToTheOpeningState()
    {
        Host.Start(online: true);
        Host.Press("StartWithoutIntro");
        Player.Wait(12);
        Host.Press("ResetApp");
        // 25 seconds after the reset, the opening camera move has finished again.
        Player.Wait(25);
        Assert.Equal(new Vector3(1, 1, -650), Camera.main.transform.position);
        Assert.Empty(Host.globe.markers);
        Assert.Empty(Host.globe.lines);
        // Nothing is left under the UI's first child.
        Assert.Equal(0, Host.ui.transform.GetChild(0).childCount);
        Assert.Null(Text);
    }
}
