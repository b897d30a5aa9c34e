// The start: it does the host's part. It builds the scene that UIManagerCopy's public fields
// expect, runs the player loop and takes button presses typed one a line, printing what the
// screen shows after each.
using System.Reflection;
using System.Runtime.CompilerServices;
using Firebase;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using WPM;

public static class Host
{
    /// <summary>
    /// Resolved from the path this source file had when it was compiled, not from the working
    /// directory. The first .. drops Program.cs and the second drops its folder, so this is
    /// stubs/data beside that folder.
    /// </summary>
    public static readonly string data = Path.GetFullPath(Path.Join(Here(), "../../stubs/data"));
    public static UIManagerCopy ui;
    public static WorldMapGlobe globe;

    static string Here([CallerFilePath] string path = "") => path;

    public static void Main(string[] args)
    {
        Start(!args.Contains("--offline"));
        Console.WriteLine(Screen());
        // Runs until standard input ends and ReadLine gives null. Blank lines are skipped and
        // print no new screen.
        for (string line; (line = Console.ReadLine()) != null;)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                continue;
            try
            {
                // The second word, if any, is read as a float in the current culture. A word that
                // is not a number throws here and lands in the catch below, and words after the
                // second are ignored.
                float? number = words.Length > 1 ? float.Parse(words[1]) : null;
                // A bare wait lets one second pass, which is 32 frames at 1/32 s a frame; wait 0.5
                // gives 16 frames.
                if (words[0] == "wait")
                    Player.Wait(number ?? 1);
                else
                    Press(words[0], number);
            }
            catch (Exception e)
            {
                // The loop goes on after an error. Because the button is invoked with
                // DoNotWrapExceptions, the message is the method's own, not a
                // TargetInvocationException's.
                Console.WriteLine("error: " + e.Message);
            }
            Console.WriteLine(Screen());
        }
    }

    /// <summary>Starts the player on scene 0, with or without internet.</summary>
    public static void Start(bool online)
    {
        Application.internetReachability = online ? NetworkReachability.ReachableViaLocalAreaNetwork : NetworkReachability.NotReachable;
        Application.persistentDataPath = Directory.CreateTempSubdirectory("globe").FullName;
        FirebaseApp.dataFolder = data;
        // Every index builds the same scene, so a LoadScene call from the scripts rebuilds this
        // scene from scratch.
        SceneManager.buildScene = _ => Build();
        Player.Load(0);
    }

    /// <summary>
    /// Calls a public method of UIManagerCopy by name, as a button does: a float parameter takes the
    /// number, and a RectTransform parameter rN takes child N of the UIManagerCopy object.
    /// </summary>
    public static void Press(string button, float? number = null)
    {
        // Only public methods are found, and the name must match exactly; an overloaded name makes
        // GetMethod throw.
        var method = typeof(UIManagerCopy).GetMethod(button) ?? throw new ArgumentException("no button " + button);
        // Parameter order is kept. Only the second character of the name is read as a digit, so r2
        // takes child 2 (Image 2) and only r0 to r9 can work. Any other parameter gets the number
        // boxed as a float, and a missing number throws before the method is called.
        var arguments = method.GetParameters().Select(p => p.ParameterType == typeof(RectTransform)
            ? ui.transform.GetChild(p.Name[1] - '0').GetComponent<RectTransform>()
            : (object)(number ?? throw new ArgumentException(button + " takes a number"))).ToArray();
        // Going through Player.Run lets task continuations that the method queued run, and a scene
        // load it requested happen, before the next line is read.
        Player.Run(() => method.Invoke(ui, BindingFlags.DoNotWrapExceptions, null, arguments, null));
    }

    static Sprite Blank(string name)
    {
        var sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 100);
        sprite.name = name;
        return sprite;
    }

    static T Add<T>(string name, Transform parent = null) where T : Component
    {
        var gameObject = new GameObject(name, typeof(RectTransform), typeof(T));
        gameObject.transform.SetParent(parent, false);
        return gameObject.GetComponent<T>();
    }

    static void Build()
    {
        new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" }.transform.position = new Vector3(0, 0, -1000);
        globe = new GameObject("Globe").AddComponent<WorldMapGlobe>();
        new GameObject("Dispatcher").AddComponent<UnityMainThreadDispatcher>();
        var canvas = new GameObject("Canvas", typeof(RectTransform)).GetComponent<RectTransform>();
        canvas.sizeDelta = new Vector2(1920, 1080);
        var manager = new GameObject("UIManager", typeof(RectTransform));
        manager.transform.SetParent(canvas);
        // These become children 0 to 2 of the UIManager object: the RectTransforms that Press
        // hands to r0, r1 and r2.
        for (int i = 0; i < 3; i++)
            Add<Image>("Image " + i, manager.transform);
        var slide = new GameObject("Slide");
        Add<Image>("Picture", slide.transform);
        var img = new GameObject("Orbit Image", typeof(OrbitImage)) { tag = "img" };
        new GameObject("Picture", typeof(SpriteRenderer)).transform.SetParent(img.transform);

        // Added after the other objects exist. Its Awake runs here, before the fields below are
        // set, but its Start runs only once Build returns to Player.Load.
        ui = manager.AddComponent<UIManagerCopy>();
        ui.canvas = canvas;
        ui.locationsUrl = new Uri(Path.Join(data, "RandomResources/ROAS_PATH.txt")).AbsoluteUri;
        ui.testSprites = new[] { Blank("Test 1*&*a"), Blank("Test 2*&*b"), Blank("Test 3*&*c") };
        ui.squareSprite = Blank("square");
        ui.markerSprite = Blank("marker");
        ui.playButtonSprite = Blank("play");
        ui.playPauseButtonImage = Add<Image>("Play Pause", canvas);
        ui.pauseButtonSprite = ui.playPauseButtonImage.sprite = Blank("pause");
        // Prefab takes the templates out of the scene, so they get no Start or Update and no tag
        // search finds them; Instantiate copies them back in.
        ui.slidePrefab = Player.Prefab(slide);
        ui.img = Player.Prefab(img);
        ui.orbitParent = new GameObject("Orbit").transform;
        ui.menu = Add<Image>("Menu", canvas).GetComponent<RectTransform>();
        ui.imageNameText = Add<Text>("Image Name", canvas);
        ui.speedText = Add<Text>("Speed", canvas);
    }

    /// <summary>One line of what the screen shows.</summary>
    public static string Screen()
    {
        var marker = globe.markers.Select(m => m.transform.localPosition).LastOrDefault();
        // Inverts Conversion.GetSpherePointFromLatLon for radius 0.5: latitude is asin(y/0.5) and
        // longitude is atan2(x, -z). For (0.5, 0, 0), that gives latitude 0 and longitude
        // atan2(0.5, 0) = 90.
        var newest = new Vector2(MathF.Asin(marker.y / 0.5f) * 180 / MathF.PI, MathF.Atan2(marker.x, -marker.z) * 180 / MathF.PI);
        var markers = globe.markers.Count == 0 ? "0" : $"{globe.markers.Count}, newest at {newest}";
        return FormattableString.Invariant($"t={Time.time:0.00} | text: {ui.imageNameText.text} | speed: {ui.speedText.text} | button: {ui.playPauseButtonImage.sprite.name}")
            + $" | menu: {ui.menu.sizeDelta} | markers: {markers} | lines: {globe.lines.Count} | globe at {globe.lookingAt}"
            + $" | camera: {Camera.main.transform.position} | orbit images: {GameObject.FindGameObjectsWithTag("img").Length}";
    }
}
